/*
 * Pairs a formula token model with the CellViewModel that owns it. Both are set once in the
 * constructor.
 */
using Talrotro.Util;
using Talrotro.OfficeTools.Infrastructure.Office.Contracts;
using Talrotro.OfficeTools.Audit.Model;

namespace Talrotro.OfficeTools.Audit.ViewModels
{
    public class FormulaTokenViewModel
    {
        public FormulaTokenViewModel(CellViewModel parent, FormulaTokenModel tokenModel)
        {
            this.Parent = parent;
            this.TokenModel = tokenModel;
        }

        public CellViewModel Parent { get; private set; }

        public FormulaTokenModel TokenModel { get; private set; }
    }
}
