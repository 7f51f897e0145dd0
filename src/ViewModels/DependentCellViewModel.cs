/*
 * Wraps a CellViewModel as a node in a lazily loaded dependents tree. Name, formula, tokens and
 * value are forwarded from the wrapped cell. Children are created from the cell's Dependents only
 * when the node is first expanded. Setting Depth expands a chosen number of levels and collapses
 * everything below them. IndentLevel counts ancestors through the Parent chain kept by
 * TreeItemViewModel.
 */
using Talrotro.OfficeTools.Audit.Model;
using System.Collections.Generic;

namespace Talrotro.OfficeTools.Audit.ViewModels
{
    public class DependentCellViewModel : TreeItemViewModel
    {
        private CellViewModel _cell;

        /// <summary>
        /// Passing true makes the base add its placeholder child, so the node shows as expandable
        /// before its dependents are read.
        /// </summary>
        public DependentCellViewModel(CellViewModel cell, DependentCellViewModel parentCell)
            :base(parentCell, true)
        {
            this._cell = cell;
        }

        public string Name => _cell.Name;
        public string Formula => _cell.Formula;
        public IEnumerable<FormulaTokenViewModel> Tokens { get { return _cell.Tokens; } }

        /// <summary>
        /// This property can only be written. It opens the tree to the given number of levels below
        /// and including this node.
        /// </summary>
        public int Depth
        {
            set
            {
                SetDepth(this, value);
            }
        }

        /// <summary>
        /// Returns 0 when no cell is wrapped. The other forwarding members would throw in that
        /// case.
        /// </summary>
        public int DependentsCount => _cell != null ? _cell.DependentsCount : 0;

        /// <summary>
        /// The root gives 1, its child 2 and its grandchild 3, because each ancestor adds one.
        /// </summary>
        public int IndentLevel
        {
            get
            {
                int indent = 1;
                GetIndentLevel(this.Parent, ref indent);
                return indent;
            }
        }

        public CellViewModel Cell { get { return this._cell; } }

        public string ComputedValue => _cell.ComputedValue;

        public override void LoadDependents()
        {
            // When IsExpanded triggers this call, the base has already removed the placeholder, so
            // Count is 0. When SetDepth calls it again right after expanding, this guard stops
            // children from being added twice.
            if (Dependents.Count > 0)
            {
                return;
            }

            foreach (var dependentCell in _cell.Dependents)
            {
                Dependents.Add(new DependentCellViewModel(dependentCell, this));
            }
        }

        /// <summary>
        /// Trace for Depth = 2. The root's depth drops to 1, so it expands and loads its children.
        /// Each child gets SetDepth(child, 1), which drops to 0 and collapses that child and all
        /// its descendants. Depth = 1 or 0 leaves the root collapsed.
        /// </summary>
        private void SetDepth(TreeItemViewModel cell, int depth)
        {
            if (depth > 0)
            {
                depth--;
            }

            if (depth == 0)
            {
                // The placeholder child was built by the private base constructor and has a null
                // Dependents, which this check skips.
                if (cell.Dependents != null)
                {
                    foreach (var childCell in cell.Dependents)
                    {
                        SetDepth(childCell, 0);
                    }
                }

                cell.IsExpanded = false;
            }
            else
            {
                cell.IsExpanded = true;
                cell.LoadDependents();

                foreach (var childCell in cell.Dependents)
                {
                    SetDepth(childCell, depth);
                }
            }
        }

        /// <summary>
        /// Increments once per ancestor until it reaches a null Parent.
        /// </summary>
        private void GetIndentLevel(TreeItemViewModel parent, ref int indent)
        {
            if (parent == null)
            {
                return;
            }

            indent++;
            GetIndentLevel(parent.Parent, ref indent);
        }
    }
}
