/*
 * Holds token text and a cell-reference flag supplied by the caller; unlike FormulaToken, it
 * parses nothing and builds no Cell.
 */
using Talrotro.OfficeTools.Audit.ViewModels;

namespace Talrotro.OfficeTools.Audit.Model
{
    public class FormulaTokenModel
    {
        public FormulaTokenModel(string tokenText, bool pointsToCell)
        {
            TokenText = tokenText;
            PointsToCell = pointsToCell;
        }

        public string TokenText { get; private set; }

        public bool PointsToCell { get; private set; }
    }
}
