using System;
using System.Collections.Generic;
using System.Text;
using Talrotro.OfficeTools.Audit.ViewModels;

namespace Talrotro.OfficeTools.Audit.Model
{
    public static class Utils
    {
        /// <summary>
        /// Splits the formula into runs: adjacent characters with the same IsFormulaTokenChar
        /// result form one token, and a change of class starts a new one. Joining the tokens gives
        /// back the input; null or empty gives an empty list.
        /// </summary>
        public static IEnumerable<string> GetTokens(this string formula)
        {
            var tokens = new List<string>();
            if (!string.IsNullOrEmpty(formula))
            {
                // The first character seeds the first run, which is why the loop starts at 1.
                var sb = new StringBuilder(new string(formula[0], 1));
                var isTokenChar = FormulaParser.IsFormulaTokenChar(formula[0]);
                var isQuoteChar = FormulaParser.IsQuoteChar(formula[0]);
                for (var i = 1; i < formula.Length; i++)
                {
                    var c = formula[i];
                    // While inside quotes, a character never breaks off a run of token characters.
                    if ((isQuoteChar || FormulaParser.IsFormulaTokenChar(c)) != isTokenChar)
                    {
                        tokens.Add(sb.ToString());
                        sb = new StringBuilder(new string(c, 1));
                        isTokenChar = FormulaParser.IsFormulaTokenChar(c);
                    }
                    else
                    {
                        sb.Append(new string(c, 1));
                    }

                    // Each quote character toggles the state after c has been classified, so the
                    // closing quote still counts as inside.
                    isQuoteChar = isQuoteChar != FormulaParser.IsQuoteChar(c);
                }
                if (sb.Length > 0) tokens.Add(sb.ToString());
            }
            return tokens;
        }

        /// <summary>
        /// ParseExcelCell: Recursive descent parsing, based on the EBNF cell regex
        /// Syntax
        /// Top-Level Definition
        /// cell ::= [===workbook===] [===sheet name===]===main-cell===
        ///
        /// Elements:
        /// workbook ::= '[' <<textidentifier> ']'
        /// sheet ::= <<tokenidentifier>> '!'
        /// sheet ::= ''' <<qidentifier> ['''!]
        /// main - cell ::= ==ref==[':' ==ref==]
        ///
        /// Base Elements
        /// ref ::= [<<tokenidentifier>> | <<qidenfitier>>]<<cell - ref >>
        /// cell - ref ::= ['$']<<column- ref >> ['$']<<row - ref >>
        ///
        /// primitive elements(note that these are not synax rules; rather just definition of what) 
        /// can constitute identifiers that are either 'tokenidentifiers' or 'qidentifiers'
        /// Note that qidentifiers are only allowed for defined name references
        ///
        /// tokenidentifier ::= starts with letter, underscore (_), or backslash(\)
        /// continues with letter, underscore (_), or period(.), or backslash(\)
        /// qidentifier ::= ''' ['string']''' - Identifies  starting with '/textidentifier/
        /// column-ref ::= case insentive char from A..XFD
        /// row-ref ::= case insensitive int from 1..1048576
        /// <returns></returns>
        public static bool ParseExcelCell(string s, out string workbook, out string sheet, out string columnName, out string rowName, out string columnName2, out string rowName2)
        {
            // Outputs start empty. A false return can still leave the workbook, sheet or first
            // cell filled in with what was parsed before the failure.
            columnName = string.Empty;
            rowName = string.Empty;
            columnName2 = string.Empty;
            rowName2 = string.Empty;
            workbook = string.Empty;
            sheet = string.Empty;


            /*   // ------------------------   */
            //  Initialization
            //  properly set output parameters
            var rangeProcessing = false;
            // if it turns out we are doing a range processing

            /*   // ------------------------   */
            // Null and length checks
            if (s == null)
                return false;

            // One character can never be a cell; the shortest accepted form is like "A1".
            if (s.Length < 2)
                return false;

            //check for char typ
            var c = s[0];
            // Only a letter, quote, '[', '$' or backslash can begin a reference; digits and
            // operators fail here.
            if (!char.IsLetter(c) && c != '\'' && c != '[' && c != '$' && c != '\\')
                return false;

            /*   // ------------------------   */
            // Workbook processing
            var startindex = 0;


            // check for quotes...could be a worksheet name in quotes
            var hasquote = false;
            // A leading quote means the sheet name is quoted, so its end is searched as "'!"
            // rather than '!'.
            if (s[startindex] == '\'')
            {
                startindex++;
                hasquote = true;
            }

            if (s[startindex] == '[')
            {
                // Workbook name
                var workbookend = s.IndexOf(']', startindex + 1);

                // IndexOf returns -1 when there is no ']', which this check also catches.
                if (workbookend <= startindex)
                {
                    // could not locate workbook end
                    return false;
                }

                // For "[Book1]Sheet1!A1" this yields workbook "Book1" and moves startindex to 7,
                // the 'S'.
                workbook = s.Substring(startindex + 1, workbookend - (startindex + 1));
                startindex = workbookend + 1;

                // cannot be zero length
                if (workbook.Length == 0)
                    return false;
            }


            /*   // ------------------------   */
            // Worksheet processing

            int wksheetend;
            if (hasquote)
                wksheetend = s.IndexOf("'!", startindex);
            else
                wksheetend = s.IndexOf('!', startindex);


            // Without '!' IndexOf gives -1 and the whole text is read as a cell. For "'My
            // Sheet'!A1" the sheet is "My Sheet", the end is at 9, and skipping "'!" leaves
            // startindex at 11, the 'A'.
            if (wksheetend >= startindex)
            {
                sheet = s.Substring(startindex, wksheetend - startindex);
                startindex = wksheetend + 1;

                // eat the quote
                if (hasquote)
                    startindex++;

                // if we are at end of string, only a worksheet was specified, which is not a cell
                if (startindex >= s.Length)
                    return false;

                // cannot be zero length
                if (sheet.Length == 0)
                    return false;
            }

            /*   // ------------------------   */
            // Range Processing
            /*   // ------------------------   */
            s = s.ToUpper();

            // Processing main cell reference, and possibly more than one
            do
            {
                // ran out of string...no valid cell reference
                if (startindex >= s.Length)
                    return false;

                // The text was upper-cased only after workbook and sheet were cut out, so they
                // keep their case while column letters come back upper case. This block runs once
                // per reference, twice for a range.
                var columnabsolute = false;
                if (s[startindex] == '$')
                {
                    columnabsolute = true;
                    startindex++;
                }

                // ran out of string...no valid column
                if (startindex >= s.Length)
                    return false;

                // Column start is not any kind of letter
                if ((s[startindex] < 'A') || (s[startindex] > 'Z'))
                    return false;

                // Get the column reference
                var column = new StringBuilder();

                // Any run of letters is taken as the column, and checked against XFD below.
                while ((startindex < s.Length) && ((s[startindex] >= 'A') && (s[startindex] <= 'Z')))
                {
                    column.Append(s[startindex]);
                    startindex++;
                }

                // fail to get a character
                if (column.Length == 0)
                    return false;

                // special case...only worksheet specified
                if ((startindex == s.Length) && (hasquote) && (wksheetend > 0))
                    return true;

                // Past XFD, the last column, it is no cell, so a function name such as DAYS360 is
                // not read as one.
                if (column.Length > 3 || (column.Length == 3 && string.CompareOrdinal(column.ToString(), "XFD") > 0))
                    return false;

                // ran out of string...no valid column
                if (startindex >= s.Length)
                    return false;

                // get the row reference
                var rowabsolute = false;

                // A '$' here marks an absolute row and is kept in the returned row text.
                if (s[startindex] == '$')
                {
                    rowabsolute = true;
                    startindex++;
                }

                // ran out of string...no valid row
                if (startindex >= s.Length)
                    return false;

                // row value must be a digit
                if (!char.IsDigit(s[startindex]))
                    return false;


                var row = new StringBuilder();

                while ((startindex < s.Length) && (char.IsDigit(s[startindex])))
                {
                    row.Append(s[startindex]);
                    startindex++;
                }

                // fail to get a digit
                if (row.Length == 0)
                    return false;

                // Max row check; a run of digits too long for int is rejected too.
                // 1048576 is the last row; "A1048577" is rejected.
                if (!int.TryParse(row.ToString(), out var tmprowint) || tmprowint > 1048576)
                    return false;

                // We have successfully extracted column and row text: column, row
                if (!rangeProcessing) // not in range processing yet, set vars
                {
                    // For example "$B$12" gives columnName "$B" and rowName "$12".
                    columnName = (columnabsolute ? "$" : "") + column;
                    rowName = (rowabsolute ? "$" : "") + row;

                    // a colon starts the range end
                    if ((startindex < s.Length) && (s[startindex] == ':'))
                    {
                        // Will start range processing at the top of the loop
                        rangeProcessing = true;
                        // After the colon the loop runs once more for the range end; "A1:C3" also
                        // gives columnName2 "C" and rowName2 "3".
                        startindex++;
                    }

                }
                else // otherwise process range end
                {
                    columnName2 = (columnabsolute ? "$" : "") + column;
                    rowName2 = (rowabsolute ? "$" : "") + row;
                    // Only two references are read; in "A1:B2:C3" the trailing ":C3" is left over
                    // and the final length check fails.
                    rangeProcessing = false;
                }
            } while (rangeProcessing);


            // Final check, the last of the string should be processed
            return startindex == s.Length;
        }

        // Dumb little check
        public static bool IsExcelCell(string s)
        {
            // True for a single cell or a two-cell range, with optional workbook and sheet; the
            // parsed parts are discarded.
            return ParseExcelCell(s, out _, out _, out _, out _, out _, out _);
        }

    }
}
