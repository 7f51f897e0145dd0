/*
 * A plain name and formula pair, set only by the two-argument constructor; the parameterless
 * constructor leaves both null, and GetDependents always returns null.
 */
using System.Collections.Generic;
using Talrotro.Util;

namespace Talrotro.OfficeTools.Audit.Model
{
    public class CellModel
    {
        #region Cell model definition
        public string Name { get; private set; }
        public string Formula { get; private set; }
        #endregion

        public CellModel() { }
        public CellModel(string name, string formula) { Name = name; Formula = formula; }

        public List<CellModel> GetDependents()
        {
            return null;
        }
    }
}
