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
        /// built, on the parent's component. Otherwise ActiveCell stays null.
        /// </summary>
        public FormulaToken(Cell parentCell, string tokenText)
        {
            ParentCell = parentCell;
            TokenText = tokenText;
            PointsToCell = Utils.IsExcelCell(tokenText);
            if (PointsToCell)
                ActiveCell = new Cell(parentCell.ExcelComponent, tokenText);
        }

        public Cell ParentCell { get; private set; }

        public string TokenText { get; private set; }

        public bool PointsToCell { get; private set; }

        public Cell ActiveCell { get; private set; }

    }
}
