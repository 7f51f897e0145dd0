/*
 * Extension helpers that split formula text into tokens and turn token text into workbook
 * addresses. GetTokens groups runs of address-like characters and treats text inside single quotes
 * as one run. The GetAddress overloads first parse the text as a literal address. If that throws,
 * they ask Excel to resolve it, and in both cases they fill a missing book and sheet from the
 * owning formula or address. TryGetAddress and TryGetRangeAddress wrap those calls and return null
 * on failure.
 */
using Talrotro.OfficeTools.Infrastructure.Office.Contracts;
using Talrotro.Util;
using System.Text;
using System.Collections.Generic;
using System.Windows.Threading;

namespace Talrotro.OfficeTools.Audit.ViewModels
{
    public static class FormulaParser
    {
        /// <summary>
        /// Example: "=SUM(A1:B2)" gives "=", "SUM", "(", "A1:B2", ")". For "='a-b'!C3" the quote
        /// turns quoted mode on, so '-' stays in the run, and the result is "=" and "'a-b'!C3".
        /// Empty or null input gives an empty list.
        /// </summary>
        public static IList<string> GetTokens(this string formula)
        {
            var tokens = new List<string>();

            if (!string.IsNullOrEmpty(formula))
            {
                var sb = new StringBuilder(new string(formula[0],1));
                bool isToken = IsFormulaTokenChar(formula[0]);
                bool isQuote = IsQuoteChar(formula[0]);

                for (int i=1; i<formula.Length; ++i)
                {
                    var c = formula[i];
                    // Inside quotes every character counts as a token character, so separators
                    // within a quoted sheet name do not split the run.
                    var currentIsToken = isQuote || IsFormulaTokenChar(c);

                    if(currentIsToken != isToken)
                    {
                        tokens.Add(sb.ToString());
                        sb = new StringBuilder(new string(c, 1));
                        isToken = IsFormulaTokenChar(c);
                    }
                    else
                    {
                        sb.Append(new string(c, 1));
                    }

                    // Each quote character flips quoted mode, acting as an exclusive or with the
                    // previous state.
                    isQuote = (isQuote && !IsQuoteChar(c)) || (!isQuote && IsQuoteChar(c));
                }
                if (sb.Length > 0)
                {
                    tokens.Add(sb.ToString());
                }
            }

            return tokens;
        }
        
        /// <summary>
        /// Letters, digits, quotes, spaces and the punctuation used in references all join a run.
        /// Any other character, such as an operator, comma or parenthesis, is a separator.
        /// </summary>
        public static bool IsFormulaTokenChar(this char c)
        {
            return char.IsLetterOrDigit(c) || IsQuoteChar(c) || c == '\"' || c == ' ' || c == '!' || c == '$' || c == '_' || c == ':' || c == '[' || c == ']' || c == '.' || c == '\\';
        }

        public static bool IsQuoteChar(this char c)
        {
            return c == '\'';
        }

        /// <summary>
        /// Returns true when Excel returns a formula for the resolved address without throwing. Any
        /// exception gives false.
        /// </summary>
        public static bool IsCell(this string text, Formula ownerFormula)
        {
            try
            {
                ownerFormula.AuditViewModel.ExcelComponent.GetCellFormula(text.GetAddress(ownerFormula));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The literal parse is tried first. When the ExcelAddress constructor throws, Excel is
        /// asked to resolve the text through the current thread's dispatcher. A null result from
        /// Excel is returned as is.
        /// </summary>
        public static ExcelAddress GetAddress(this string text, Formula ownerFormula)
        {
            try
            {
                return new ExcelAddress(text, false)
                    .CopyNullValues(ownerFormula);
            }
            catch
            {
                ExcelAddress result = null;
                Dispatcher.CurrentDispatcher.Invoke(() =>
                {
                    result = ownerFormula.AuditViewModel.ExcelComponent.GetAddress(text);
                });

                if (result != null)
                {
                    result = result.CopyNullValues(ownerFormula);
                }
                return result;
            }
        }

        /// <summary>
        /// The same two-step resolution, but a missing book or sheet is taken from ownerAddress
        /// instead of a Formula.
        /// </summary>
        public static ExcelAddress GetAddress(this string text, ExcelAddress ownerAddress, IExcelComponent excelComponent)
        {
            try
            {
                return new ExcelAddress(text, false)
                    .CopyNullValues(ownerAddress);
            }
            catch
            {
                ExcelAddress result = null;
                Dispatcher.CurrentDispatcher.Invoke(() =>
                {
                    result = excelComponent.GetAddress(text);
                });

                if (result != null)
                {
                    result = result.CopyNullValues(ownerAddress);
                }
                return result;
            }
        }

        /// <summary>
        /// Can ask Excel to resolve the text, and returns null on any exception.
        /// </summary>
        public static ExcelAddress TryGetAddress(this FormulaToken token)
        {
            try
            {
                return token.Text.GetAddress(token.OwnerFormula);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses the text as a literal address only, with no Excel lookup, and returns null if
        /// parsing fails.
        /// </summary>
        public static ExcelAddress TryGetRangeAddress(this FormulaToken token)
        {
            try
            {
                return new ExcelAddress(token.Text, false)
                    .CopyNullValues(token.OwnerFormula);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Example: "B2" inside a formula on sheet Data of Book1 gives Book1, Data, B, 2. Column2
        /// and Row2 are carried over unchanged, so ranges keep their second corner.
        /// </summary>
        private static ExcelAddress CopyNullValues(this ExcelAddress address, Formula ownerFormula)
        {
            return new ExcelAddress(
                    !string.IsNullOrEmpty(address.Book) ? address.Book : ownerFormula.Workbook,
                    !string.IsNullOrEmpty(address.Sheet) ? address.Sheet : ownerFormula.Sheet,
                    address.Column,
                    address.Row,
                    address.Column2,
                    address.Row2);
        }

        private static ExcelAddress CopyNullValues(this ExcelAddress address, ExcelAddress ownerAddress)
        {
            return new ExcelAddress(
                    !string.IsNullOrEmpty(address.Book) ? address.Book : ownerAddress.Book,
                    !string.IsNullOrEmpty(address.Sheet) ? address.Sheet : ownerAddress.Sheet,
                    address.Column,
                    address.Row,
                    address.Column2,
                    address.Row2);
        }
    }
}
