// Stand-in for the vendor's ExcelAddress: a parsed A1-style reference with optional workbook and
// sheet, compared by value.
using System;
using System.Text.RegularExpressions;

namespace Talrotro.Util
{
    public class ExcelAddress
    {
        private const string ColumnPattern = "(?:XF[A-D]|X[A-E][A-Z]|[A-W][A-Z]{2}|[A-Z]{1,2})";
        private const string RowPattern = "(?:104857[0-6]|10485[0-6][0-9]|1048[0-4][0-9]{2}|104[0-7][0-9]{3}|10[0-3][0-9]{4}|[1-9][0-9]{0,5})";

        /// <summary>
        /// A whole reference: "A1", "$B$7", "A1:C3", "Sheet1!A1", "'My Sheet'!A1" or
        /// "[Book1]Sheet1!A1", with columns A to XFD and rows 1 to 1048576.
        /// </summary>
        public static Regex EXCEL_ADDRESS_REGEX = new Regex(
            @"^(?:(?:\[(?<book>[^\]]+)\])?(?<sheet>[A-Z_\\][\w.\\]*)!|'(?:\[(?<book>[^\]]+)\])?(?<sheet>(?:[^'\[\]]|'')+)'!)?" +
            @"\$?(?<column>" + ColumnPattern + @")\$?(?<row>" + RowPattern + @")" +
            @"(?::\$?(?<column2>" + ColumnPattern + @")\$?(?<row2>" + RowPattern + @"))?$",
            RegexOptions.IgnoreCase);

        private static readonly Regex PlainSheet = new Regex(@"^[A-Z_\\][\w.\\]*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Parses a literal reference and throws on any other text. The flag is not used here.
        /// </summary>
        public ExcelAddress(string text, bool flag)
        {
            var match = EXCEL_ADDRESS_REGEX.Match((text ?? string.Empty).Trim());
            if (!match.Success)
            {
                throw new ArgumentException("Not a cell reference: " + text, nameof(text));
            }

            Book = match.Groups["book"].Value;
            Sheet = match.Groups["sheet"].Value.Replace("''", "'");
            Column = match.Groups["column"].Value.ToUpperInvariant();
            Row = match.Groups["row"].Value;
            Column2 = match.Groups["column2"].Value.ToUpperInvariant();
            Row2 = match.Groups["row2"].Value;
        }

        public ExcelAddress(string book, string sheet, string column, string row, string column2, string row2)
        {
            Book = book ?? string.Empty;
            Sheet = sheet ?? string.Empty;
            Column = Plain(column).ToUpperInvariant();
            Row = Plain(row);
            Column2 = Plain(column2).ToUpperInvariant();
            Row2 = Plain(row2);
        }

        public string Book { get; private set; }
        public string Sheet { get; private set; }
        public string Column { get; private set; }
        public string Row { get; private set; }
        public string Column2 { get; private set; }
        public string Row2 { get; private set; }

        /// <summary>
        /// One-based, as Excel counts: A is 1, Z 26, AA 27.
        /// </summary>
        public int ColumnNum
        {
            get
            {
                var number = 0;
                foreach (var letter in Column)
                {
                    number = number * 26 + (letter - 'A' + 1);
                }
                return number;
            }
        }

        public int RowNum
        {
            get { return int.TryParse(Row, out var row) ? row : 0; }
        }

        public override string ToString()
        {
            var cells = Column + Row + (string.IsNullOrEmpty(Column2) ? string.Empty : ":" + Column2 + Row2);
            if (string.IsNullOrEmpty(Sheet))
            {
                return cells;
            }

            var sheet = (string.IsNullOrEmpty(Book) ? string.Empty : "[" + Book + "]") + Sheet;
            return (PlainSheet.IsMatch(Sheet) ? sheet : "'" + sheet.Replace("'", "''") + "'") + "!" + cells;
        }

        public override bool Equals(object obj)
        {
            var other = obj as ExcelAddress;
            return other != null &&
                string.Equals(Book, other.Book, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Sheet, other.Sheet, StringComparison.OrdinalIgnoreCase) &&
                Column == other.Column && Row == other.Row && Column2 == other.Column2 && Row2 == other.Row2;
        }

        public override int GetHashCode()
        {
            return (Book.ToUpperInvariant() + "]" + Sheet.ToUpperInvariant() + "!" + Column + Row + ":" + Column2 + Row2).GetHashCode();
        }

        public static bool operator ==(ExcelAddress left, ExcelAddress right)
        {
            return ReferenceEquals(left, right) || (!ReferenceEquals(left, null) && left.Equals(right));
        }

        public static bool operator !=(ExcelAddress left, ExcelAddress right)
        {
            return !(left == right);
        }

        private static string Plain(string part)
        {
            return (part ?? string.Empty).Replace("$", string.Empty);
        }
    }
}
