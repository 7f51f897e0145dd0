using Talrotro.OfficeTools.Audit.ViewModels;
using System.Collections.Generic;

namespace Talrotro.OfficeTools.Audit.Model
{
    public class Formula
    {
        /// <summary>
        /// The text is read once here; null or empty text gives an empty Tokens array, never null.
        /// Each token naming a cell builds a further Cell when its ActiveCell is first read.
        /// </summary>
        public Formula(Cell ownerCell)
        {
            OwnerCell = ownerCell;

            FormulaText = OwnerCell.GetFormula();
            var tokens = new List<FormulaToken>();
            if (!string.IsNullOrEmpty(FormulaText))
            {
                foreach (var s in FormulaText.GetTokens())
                {
                    var token = new FormulaToken(ownerCell, s);
                    tokens.Add(token);
                }
            }

            Tokens = tokens.ToArray();
        }

        public Cell OwnerCell { get; private set; }

        public string FormulaText { get; private set; }

        public FormulaToken[] Tokens { get; private set; }


    }
}
