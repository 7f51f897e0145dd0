/*
 * Wraps one dependent cell as the root of a dependents view, with a first-generation list that
 * holds only that cell and a depth chosen from 1 to 9. Setting Depth passes the value on to the
 * root cell, so the root cell's Depth follows the selection.
 */
using System.Collections.Generic;

using Talrotro.OfficeTools.Infrastructure.Office.Contracts;

namespace Talrotro.OfficeTools.Audit.ViewModels
{
	public class CellDependentsViewModel : ViewModelBase
	{
		private readonly List<DependentCellViewModel> _firstGeneration;
		private DependentCellViewModel _rootCell;
		private int _depth = 1;
		private int[] _depthLevels = { 1, 2, 3, 4, 5, 6, 7, 8, 9 };

		public CellDependentsViewModel(DependentCellViewModel cell)
		{
			RootCell = cell;
			// The list is filled once here; the RootCell setter does not change it.
			_firstGeneration = new List<DependentCellViewModel>() { cell };
		}

		public int[] DepthLevels
		{
			get { return _depthLevels; }
			set
			{
				_depthLevels = value;
				OnPropertyChanged("DepthLevels");
			}
		}

		public int Depth
		{
			get { return _depth; }
			set
			{
				// The value is not checked against DepthLevels before it is passed to the root
				// cell.
				_depth = value;
				RootCell.Depth = _depth;
				OnPropertyChanged("Depth");
			}
		}

		public List<DependentCellViewModel> FirstGeneration
		{
			get { return _firstGeneration; }
		}

		public DependentCellViewModel RootCell
		{
			get { return _rootCell; }
			set
			{
				_rootCell = value;
				OnPropertyChanged("RootCell");
			}
		}
	}
}
