using System;
using System.Collections.Generic;
using System.Windows.Threading;
using Talrotro.OfficeTools.Audit.Graph;
using Talrotro.OfficeTools.Audit.Model;
using Talrotro.OfficeTools.Infrastructure.Common.Types;
using Talrotro.OfficeTools.Infrastructure.Office.Contracts;
using Talrotro.Util;

namespace Talrotro.OfficeTools.Audit.ViewModels
{
	/// <summary>
	/// Wraps one worksheet cell, reading its value and formula eagerly and its precedents,
	/// dependents and graph lazily on first access.
	/// </summary>
	public class CellViewModel : NotifyPropertyChangedBase
	{
		private IExcelComponent _excel;
		private ExcelAddress _addr;
		private ExcelAddress _startAddr;
		private IEnumerable<FormulaTokenViewModel> _tokens;
		private List<CellViewModel> _precedents;
		private List<CellViewModel> _dependents;
		private List<DependentCellViewModel> _dependentsTree;
		private CellGraph _graph;
		private long _uniqueId;

		/// <summary>
		/// Leaves Excel and the address null, so members that use them fail until the other
		/// constructor is used.
		/// </summary>
		public CellViewModel()
		{
			_excel = null;
			_addr = null;
		}

		/// <summary>
		/// The start address is passed on unchanged to every precedent and dependent built from
		/// this cell.
		/// </summary>
		public CellViewModel(IExcelComponent excel, ExcelAddress addr, ExcelAddress startAddr)
		{
			_excel = excel;
			_addr = addr;
			_startAddr = startAddr;

			this.CellRow = addr.Row;
			this.CellColumn = addr.Column;
			// Value and formula are read once here and are not refreshed afterwards.
			this.ComputedValue = _excel.GetCellValue(_addr);
			this.Formula = _excel.GetCellFormula(_addr);
			this.Tokens = InitTokens();

			this.XlAddress = _addr;
		}

		private IEnumerable<FormulaTokenViewModel> InitTokens()
		{
			var tokens = new List<FormulaTokenViewModel>();
			// An empty or null formula gives an empty token list rather than null.
			if (!string.IsNullOrEmpty(this.Formula))
			{
				foreach (string token in FormulaParser.GetTokens(this.Formula))
				{
					// Each token is flagged by whether it reads as a cell reference.
					var tokenViewModel = new FormulaTokenViewModel(this, new FormulaTokenModel(token, Utils.IsExcelCell(token)));
					tokens.Add(tokenViewModel);
				}
			}
			return tokens;
		}

		public ExcelAddress StartAddress
		{
			get { return _startAddr; }
		}

		/// <summary>
		/// How many cells are dependent on this cell?
		/// Hitting Excel via COM iterface and might cause Excel to become unresponsive,
		/// so not sure if this is a good thing to do
		/// </summary>
		public int DependentsCount
		{
			get
			{
				try
				{
					// Any failure counts as zero, which keeps the dependents marker collapsed.
					return _excel.GetCellDependentsCount(_addr);
				}
				catch (Exception)
				{
					return 0;
				}

			}
		}

		public IEnumerable<FormulaTokenViewModel> Tokens
		{
			get { return _tokens; }
			set
			{
				_tokens = value;
				OnPropertyChanged("Tokens");
			}
		}

		/// <summary>
		/// Returns the Excel cell name: column letter + row number
		/// </summary>
		public string Name
		{
			get
			{
				try
				{
					// Concatenates the column and row, for example "B" and "7" give "B7".
					return (CellColumn + CellRow);
				}
				catch (Exception)
				{
					throw;
				}
			}
		}



		/// <summary>
		/// The Excel address of the Cell
		/// </summary>
		public ExcelAddress XlAddress { get; private set; }

		/// <summary>
		/// The Excel Formula of the Cell
		/// </summary>
		public string Formula { get; private set; }

		/// <summary>
		/// The Excel Cell row displayed on the worksheet
		/// </summary>
		public string CellRow { get; private set; }

		/// <summary>
		/// The Excel Cell column displayed on the worksheet
		/// </summary>
		public string CellColumn { get; private set; }

		/// <summary>
		/// The Excel Cell content
		/// </summary>
		public string Content { get; private set; }

		/// <summary>
		/// Computed value of the Cell
		/// </summary>
		public string ComputedValue { get; private set; }

		/// <summary>
		/// The Cells that current cell refer to
		/// </summary>
		public List<CellViewModel> Precedents
		{
			get
			{
				// Built on first read; assigning null makes the next read query Excel again.
				if (_precedents == null)
				{
					_precedents = InitPrecedents();
				}
				return _precedents;
			}
			set
			{
				_precedents = value;
				OnPropertyChanged("Precedents");
			}
		}

		/// <summary>
		/// The cells that depend on the current cell
		/// </summary>
		public List<CellViewModel> Dependents
		{
			get
			{
				if (_dependents == null)
				{
					_dependents = InitDependents();
				}
				return _dependents;
			}
			set
			{
				_dependents = value;
				OnPropertyChanged("Dependents");
			}
		}


		/// <summary>
		/// The cells that depend on the current cell
		/// </summary>
		public List<DependentCellViewModel> DependentsTree
		{
			get
			{
				if (_dependentsTree == null)
				{
					_dependentsTree = InitDependentsTree();
				}

				return _dependentsTree;
			}

			set
			{
				_dependentsTree = value;
				OnPropertyChanged("DependentsTree");
			}
		}


		public CellGraph TheCellGraph
		{
			get
			{
				if (_graph == null)
				{
					_graph = InitGraph();
				}
				return _graph;
			}
			set
			{
				_graph = value;
				OnPropertyChanged("TheCellGraph");
			}
		}


		public void Notify(string propertyName)
		{
			OnPropertyChanged(propertyName);
		}

		public bool IsEqual(CellViewModel cvm)
		{
			// Compares only column and row, not the sheet or workbook.
			return cvm.CellColumn == this.CellColumn &&
				cvm.CellRow == this.CellRow;
		}

		public override string ToString()
		{
			// Throws when the parameterless constructor was used, because the address is null.
			return _addr.Column + _addr.Row;
		}

		#region "Private Methods"
		private string GetUniqueId()
		{
			// Returns the current counter and then increments it, so ids start at "0".
			var id = _uniqueId.ToString();
			_uniqueId++;
			return id;
		}

		List<CellViewModel> InitPrecedents()
		{
			List<CellViewModel> precedentsOfCell = new List<CellViewModel>();
			try
			{
				// A failure partway through keeps the cells already added and swallows the error.
				foreach (ExcelAddress addr in _excel.GetCellPrecedents(_addr))
				{
					precedentsOfCell.Add(new CellViewModel(_excel, addr, _startAddr));
				}
			}
			catch (Exception)
			{
			}
			return precedentsOfCell;
		}

		List<CellViewModel> InitDependents()
		{
			List<CellViewModel> dependents = new List<CellViewModel>();
			try
			{
				// Invoke on the current thread's dispatcher runs the lookup synchronously on that
				// same thread.
				Dispatcher.CurrentDispatcher.Invoke(() =>
				{
					foreach (ExcelAddress addr in _excel.GetCellDependentsEx(_addr))
					{
						dependents.Add(new CellViewModel(_excel, addr, _startAddr));
					}
				});
			}
			catch (Exception)
			{
			}
			return dependents;
		}

		List<DependentCellViewModel> InitDependentsTree()
		{
			List<DependentCellViewModel> dependentsTree = new List<DependentCellViewModel>();
			try
			{
				Dispatcher.CurrentDispatcher.Invoke(() =>
				{
					foreach (var addr in _excel.GetCellDependentsEx(_addr))
					{
						// Adds one entry for each dependent address.
						dependentsTree.Add(new DependentCellViewModel(new CellViewModel(_excel, addr, _startAddr), null));
					}
				});
			}
			catch (Exception)
			{
			}
			return dependentsTree;
		}


		CellGraph InitGraph()
		{
			CellGraph cg = null;
			try
			{
				// Exceptions leave the graph null, so the lazy getter tries again on the next
				// read.
				cg = this.MakeCellGraph(new CellGraph(), this);
			}
			catch (Exception)
			{
			}

			return cg;
		}

		/// <summary>
		/// Adds the cell's vertex, then each precedent's vertex with an edge from the precedent to
		/// the cell, and goes on through the precedents of each vertex not in the graph before.
		/// </summary>
		CellGraph MakeCellGraph(CellGraph cg, CellViewModel rootCell)
		{
			var rootVertex = CellVertex.GetInstance(rootCell);
			cg.AddVertex(rootVertex);
			foreach (var precedent in rootCell.Precedents)
			{
				var vertex = CellVertex.GetInstance(precedent);
				var isNew = cg.AddVertex(vertex);
				cg.AddEdge(new CellEdge(GetUniqueId(), vertex, rootVertex));
				if (isNew)
				{
					MakeCellGraph(cg, precedent);
				}
			}
			return cg;
		}

		#endregion
	}
}
