/*
 * Keeps one selected worksheet cell for auditing, reads its dependents and precedents on demand,
 * and raises events when that selection or Excel's active cell changes. The model holds a single
 * current Cell and two cached lists taken from it. SetCell replaces the cell, clears both caches
 * and raises CellChanged. SelectExcelCell moves Excel's active cell and raises ExcelCellChanged
 * without changing the model's own current cell.
 */
using System;
using System.Collections.Generic;
using Talrotro.OfficeTools.Infrastructure.Office.Contracts;
using Talrotro.Util;
using Talrotro.OfficeTools.Infrastructure.Common.Contracts;
using System.Windows.Threading;
using System.Runtime.CompilerServices;

namespace Talrotro.OfficeTools.Audit.Model
{
    [Serializable]
    public class AuditModel
    {
        public event EventHandler<CellEventArgs> CellChanged;
        public event EventHandler<CellEventArgs> ExcelCellChanged;

        /// <summary>
        /// Any exception from building the Cell is swallowed, so the object can exist with
        /// CurrentCell null. Reading Dependents or Precedents then throws.
        /// </summary>
        public AuditModel(IExcelComponent excelComponent, string cellAddress)
        {
            try
            {
                this.ExcelComponent = excelComponent;
                _currentCell = new Cell(this.ExcelComponent, cellAddress);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts the audit at A1 when no address is given.
        /// </summary>
        public AuditModel(IExcelComponent excelComponent)
            : this(excelComponent, "A1")
        {
        }

        public IExcelComponent ExcelComponent { get; private set; }

        private Cell _currentCell;
        public Cell CurrentCell
        {
            get { return _currentCell; }
        }

        private List<Cell> _dependents;
        public List<Cell> Dependents
        {
            get 
            {
                // Loaded on first read and cached until SetCell changes the cell.
                return _dependents ?? (_dependents = _currentCell.Dependents);
            }
        }

        private List<Cell> _precedents;
        public List<Cell> Precedents
        {
            get
            {
                // Same read-once caching as Dependents. It is cleared together with it in SetCell.
                return _precedents ?? (_precedents = _currentCell.Precedents);
            }
        }

        /// <summary>
        /// The Cell is built outside the try in the overload below, so an exception from its
        /// constructor reaches the caller instead of returning false.
        /// </summary>
        public bool SetCell(string cellAddress)
        {
            return SetCell(new Cell(this.ExcelComponent, cellAddress));
        }

        /// <summary>
        /// Both caches are nulled before the event so handlers that read Dependents or Precedents
        /// load them for the new cell. The assignments cannot throw, so false means a CellChanged
        /// handler threw, after the cell had already been replaced.
        /// </summary>
        public bool SetCell(Cell cell)
        {
            try
            {
                _currentCell = cell;
                _dependents = null;
                _precedents = null;
                InvokeCellChanged(_currentCell);
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Text that fails the address regex returns false without calling Excel. The &amp;&amp;
        /// short-circuit prevents the ExcelAddress constructor from running on invalid input. A
        /// null argument throws at Trim.
        /// </summary>
        public bool SelectExcelCell(string cellAddress)
        {
            return ExcelAddress.EXCEL_ADDRESS_REGEX.Match(cellAddress.Trim()).Success && SelectExcelCell(new ExcelAddress(cellAddress, false));
        }

        /// <summary>
        /// Returns false if Excel rejects the address or an ExcelCellChanged handler throws.
        /// CurrentCell and the caches stay unchanged either way.
        /// </summary>
        public bool SelectExcelCell(ExcelAddress cellAddress)
        {
            try
            {
                this.ExcelComponent.SetActiveCell(cellAddress);
                InvokeExcelCellChanged(new Cell(this.ExcelComponent, cellAddress));
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        private void InvokeCellChanged(Cell cell)
        {
            // Copying the delegate to a local means a handler removed on another thread between
            // the null check and the call cannot cause a null invocation.
            var handler = CellChanged;
            if (handler != null)
            {
                handler(this, new CellEventArgs(cell));
            }
        }

        private void InvokeExcelCellChanged(Cell cell)
        {
            var handler = ExcelCellChanged;
            if (handler != null)
            {
                handler(this, new CellEventArgs(cell));
            }
        }
    }
}
