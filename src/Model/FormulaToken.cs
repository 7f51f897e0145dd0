using Talrotro.OfficeTools.Audit.ViewModels;

namespace Talrotro.OfficeTools.Audit.Model
{
    /* FormulaToken: Need parent cell and token text
     * 
     */
    public class FormulaToken
    {
        /// <summary>
        /// PointsToCell needs the whole token to parse as a cell or range; only then is ActiveCell
        /// built, on the parent's component, when first read. Otherwise ActiveCell stays null.
        /// </summary>
        public FormulaToken(Cell parentCell, string tokenText)
        {
            ParentCell = parentCell;
            TokenText = tokenText;
            PointsToCell = Utils.IsExcelCell(tokenText);
        }

        public Cell ParentCell { get; private set; }

        public string TokenText { get; private set; }

        public bool PointsToCell { get; private set; }

        private Cell _activeCell;
        public Cell ActiveCell
        {
            get { return PointsToCell ? _activeCell ?? (_activeCell = new Cell(ParentCell.ExcelComponent, TokenText)) : null; }
        }

    }
}
