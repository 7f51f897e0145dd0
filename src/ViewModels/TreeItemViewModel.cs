/*
 * The base node for the lazily loaded trees. A node can start with one shared placeholder child so
 * it shows as expandable. The first time IsExpanded is set, the placeholder is removed and the
 * virtual LoadDependents adds the real children. Expanding a node also expands every ancestor, and
 * changes are reported through ViewModelBase.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Talrotro.OfficeTools.Audit.ViewModels
{
    public class TreeItemViewModel : ViewModelBase
    {
        private readonly ObservableCollection<TreeItemViewModel> _dependents;
        private readonly TreeItemViewModel _parent;

        protected TreeItemViewModel(TreeItemViewModel parent)
        : this(parent, true)
        {
        }

        protected TreeItemViewModel(TreeItemViewModel parent, bool lazyLoadDependents)
        {
            _parent = parent;
            _dependents = new ObservableCollection<TreeItemViewModel>();

            // The placeholder lets the tree control show an expander before any children exist.
            if (lazyLoadDependents)
                _dependents.Add(DummyDependent);
        }

        /// <summary>
        /// Used only to create the placeholder, whose _dependents stays null.
        /// </summary>
        private TreeItemViewModel()
        {
            
        }

        public ObservableCollection<TreeItemViewModel> Dependents
        {
            get { return _dependents; }
        }

        public bool HasDummyDependent
        {
            get
            {
                // The null case applies only to the placeholder node itself.
                if (this.Dependents == null)
                {
                    return false;
                }
                return this.Dependents.Count == 1 && Dependents[0] == DummyDependent;
            }
        }

        private bool _isExpanded;
        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            // The placeholder check runs on every assignment, including false, so the first
            // assignment of any value loads the children.
            set
            {
                if (value != _isExpanded)
                {
                    _isExpanded = value;
                    OnPropertyChanged(nameof(IsExpanded));
                }

                // Expand all the way up to the root.
                if (_isExpanded && _parent != null)
                    _parent.IsExpanded = true;

                // Lazy load the child items, if necessary.
                if (HasDummyDependent)
                {
                    // The placeholder is removed before LoadDependents, so overrides see an empty
                    // collection.
                    Dependents.Remove(DummyDependent);
                    LoadDependents();
                }
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get 
            { 
                return _isSelected;
            }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        // Placeholder child that marks dependents as not yet loaded.
        private static readonly TreeItemViewModel DummyDependent = new TreeItemViewModel();

        /// <summary>
        /// Does nothing here. Subclasses fill Dependents.
        /// </summary>
        public virtual void LoadDependents()
        {
        }

        public TreeItemViewModel Parent
        {
            get { return _parent; }
        }
    }
}
