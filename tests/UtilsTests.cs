/*
 * Checks the reference parsing in Utils and the GetTokens extension. Each accepted form must parse
 * into its parts and also pass IsExcelCell, and a set of near misses must be refused. A tokenised
 * formula must join back to its exact text.
 */
using System.Linq;
using Talrotro.OfficeTools.Audit.Model;
using Xunit;

namespace Talrotro.OfficeTools.Audit.Tests
{
    public class UtilsTests
    {
        /// <summary>
        /// Each row gives the text, then the expected book, sheet, first column, first row, second
        /// column and second row, with "" for an absent part. "$" signs are kept, sheet quotes are
        /// removed, and a lowercase column comes back in upper case.
        /// </summary>
        [Theory]
        [InlineData("A1", "", "", "A", "1", "", "")]
        [InlineData("$B$7", "", "", "$B", "$7", "", "")]
        [InlineData("A1:C3", "", "", "A", "1", "C", "3")]
        [InlineData("Sheet1!A1", "", "Sheet1", "A", "1", "", "")]
        [InlineData("'My Sheet'!A1", "", "My Sheet", "A", "1", "", "")]
        [InlineData("[Book1]Sheet1!A1", "Book1", "Sheet1", "A", "1", "", "")]
        [InlineData("a1048576", "", "", "A", "1048576", "", "")]
        public void ParseExcelCell_reads_each_form_of_reference(string text, string book, string sheet, string column, string row, string column2, string row2)
        {
            Assert.True(Utils.ParseExcelCell(text, out var b, out var s, out var c, out var r, out var c2, out var r2));
            Assert.Equal(new[] { book, sheet, column, row, column2, row2 }, new[] { b, s, c, r, c2, r2 });
            Assert.True(Utils.IsExcelCell(text));
        }

        /// <summary>
        /// Row 1048577 is refused while 1048576 is accepted above, which fixes the row limit.
        /// "DAYS360" has the letters-then-digits shape but still must not count as a cell.
        /// </summary>
        [Theory]
        [InlineData("A1048577")]
        [InlineData("Total")]
        [InlineData("1A")]
        [InlineData("A99999999999")]
        [InlineData("DAYS360")]
        public void IsExcelCell_refuses_what_is_no_cell(string text)
        {
            Assert.False(Utils.IsExcelCell(text));
        }

        [Fact]
        public void GetTokens_splits_a_formula_that_joins_back()
        {
            const string formula = "=SUM('My Sheet'!A1:B2)+C3*2";

            var tokens = formula.GetTokens().ToList();

            // If the tokens join back to the formula, no character was lost or duplicated. The
            // quoted sheet range stays a single token.
            Assert.Equal(formula, string.Concat(tokens));
            Assert.Contains("'My Sheet'!A1:B2", tokens);
            Assert.Contains("C3", tokens);
        }
    }
}
