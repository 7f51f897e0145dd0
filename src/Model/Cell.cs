/*
 * Wraps one worksheet cell that is reached through an Excel component. The constructor reads and
 * tokenises the cell's formula at once. The computed value, precedents and dependents are fetched
 * from the component only on first read and then cached. Precedents and dependents are new Cell
 * objects, and each one tokenises its own formula when it is built, so walking a trace costs one
 * formula read per visited cell. When one of these lookups fails, the error is swallowed and the
 * code keeps whatever cells it gathered before the failure.
 */
using Talrotro.OfficeTools.Infrastructure.Office.Contracts;
using Talrotro.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace Talrotro.OfficeTools.Audit.Model
{
    public class Cell
    {
        #region Fields
        private readonly IExcelComponent _excelComponent;
        private readonly ExcelAddress _address;
        private List<Cell> _precedents;
        private List<Cell> _dependents;
        private string _name = string.Empty;
        private string _computedValue = string.Empty;
        #endregion

        #region CellManager
        public Cell(IExcelComponent excelComponent, string addressText)
            : this(excelComponent, new ExcelAddress(addressText, false)) { }

        public Cell(IExcelComponent excelComponent, ExcelAddress address)
        {
            _excelComponent = excelComponent;
            _address = address;
            CellColumn = address.ColumnNum;
            CellRow = address.RowNum;

            // Tokenising runs in every constructor; a token that names a cell builds that Cell
            // only when its ActiveCell is read, so cells that refer to each other end.
            var formula = new Formula(this);
            Tokens = formula.Tokens;

            // Formula is kept only when some token parses as a cell or range. A formula whose
            // tokens name no cell leaves Formula null and HasFormula false, although Tokens still
            // lists those tokens.
            var pointsToCell = Tokens.FirstOrDefault(t => t.PointsToCell);
            if (pointsToCell != null)
            {
                Formula = formula;
            }
        }

        private Cell() { }

        public IExcelComponent ExcelComponent
        {
            get { return _excelComponent; }
        }
        #endregion

        #region Public properties
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public int CellRow { get; private set; }
        public int CellColumn { get; private set; }

        public string ComputedValue
        {
            get
            {
                // Empty text means "not yet fetched", so a cell whose value really is empty text
                // is requested from the component again on every read.
                if (_computedValue == string.Empty)
                {
                    _computedValue = _excelComponent.GetCellValue(_address);
                }
                return _computedValue;
            }
        }

        public List<Cell> Precedents
        {
            get
            {
                // The list is built once, on first read, and the same list object is returned
                // after that.
                if (_precedents == null)
                {
                    _precedents = GetPrecedents();
                }
                return _precedents;
            }
        }

        public List<Cell> Dependents
        {
            get
            {
                if (_dependents == null)
                {
                    _dependents = GetDependents();
                }
                return _dependents;
            }
        }
        public string CellAddress
        {
            get { return _address.ToString(); }
        }

        public bool HasFormula
        {
            get { return Formula != null; }
        }

        public Formula Formula { get; private set; }

        public IEnumerable<FormulaToken> Tokens { get; private set; }
        #endregion

        #region Public methods

        public override string ToString()
        {
            return CellAddress;
        }

        public string GetFormula()
        {
            return _excelComponent.GetCellFormula(_address);
        }

        /// <summary>
        /// Each address returned by the component becomes a new Cell. If the call or any
        /// constructor throws, the error is dropped and the cells built so far are returned,
        /// possibly none.
        /// </summary>
        [Obsolete("Refer to better semantics here: https://support.office.com/en-us/article/DEPRECATED-TRACE-PRECEDENTS-function-3BDDB3E4-BFA0-4C12-A9A3-26D274A5B24C", error: false)]
        private List<Cell> GetPrecedents()
        {
            var cells = new List<Cell>();
            try
            {
                var addrs = _excelComponent.GetCellPrecedents(_address);

                foreach (var address in addrs)
                {
                    cells.Add(new Cell(_excelComponent, address));
                }
            }
            catch (Exception)
            {
            }
            return cells;
        }

        [Obsolete("Refer to better semantics here: https://support.office.com/en-us/article/DEPRECATED-TRACE-PRECEDENTS-function-3BDDB3E4-BFA0-4C12-A9A3-26D274A5B24C", error: false)]
        private List<Cell> GetDependents()
        {
            var cells = new List<Cell>();
            try
            {
                // CurrentDispatcher is the calling thread's dispatcher, so Invoke runs the lambda
                // synchronously here and fills the list before the return below. An exception
                // inside the lambda is caught the same way as in GetPrecedents.
                Dispatcher.CurrentDispatcher.Invoke(() =>
                 {
                     var addrs = _excelComponent.GetCellDependentsEx(_address);
                     foreach (var address in addrs)
                     {
                         cells.Add(new Cell(_excelComponent, address));
                     }
                 });
            }
            catch (Exception)
            {
            }
            return cells;
        }
        #endregion

        #region Utility

        private static readonly char[] Letters = { 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J',
            'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z'};
        /// <summary>
        /// Turns a zero-based column index into letters. 0 gives "A" and 25 gives "Z". 26 gives h =
        /// 1, l = 0, so "AA", and 701 gives h = 26, l = 25, so "ZZ". From 702 on, h is greater than
        /// 26 and the result is empty, so three-letter columns are never produced.
        /// </summary>
        public static string MakePrefix(int cellColumn)
        {
            var h = cellColumn / Letters.Length;
            var l = cellColumn % Letters.Length;
            if (h == 0) return new string(new[] { Letters[cellColumn] });
            if (h > Letters.Length) return string.Empty;
            return $"{Letters[h - 1]}{Letters[l]}";
        }
        #endregion
    }
}
