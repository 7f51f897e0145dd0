/*
 * A view model for one cell in the audit display. It holds the cell's address, its formula tokens,
 * a defined name and a comment, and offers navigation across the cell references of all formulas.
 * Name and comment are read from Excel when the object is created. Setting the comment writes it
 * straight back to Excel. Setting the name is indirect: ApplyNameToWorkbook calls Excel, either
 * inline or on a pool thread. The outcome is posted through the shared sync context, which updates
 * the name, renames matching tokens across all formulas and resets the busy flag. Next and
 * previous navigation walk this formula's tokens, then the neighbouring entries in
 * AuditViewModel.Formulas.
 */
using Talrotro.Util;
using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Media;
using System.Collections.ObjectModel;
using Talrotro.OfficeTools.Infrastructure.Office.Contracts;
using Talrotro.OfficeTools.Infrastructure.Common.Contracts;
using Talrotro.OfficeTools.Infrastructure.Common.Types;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Windows.Threading;
using System.Reflection;
using Talrotro.OfficeTools.Audit.Model;
using Talrotro.OfficeTools.Audit.Util;
using Talrotro.OfficeTools.Infrastructure.Common.Extensions;

namespace Talrotro.OfficeTools.Audit.ViewModels
{
    public class Formula : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Starts fully opaque. The setter raises a change only when the value differs.
        /// </summary>
        private double _opacity = 1;
        public double Opacity
        {
            get { return _opacity; }
            set
            {
                if (_opacity == value)
                {
                    return;
                }

                _opacity = value;
                OnPropertyChanged(nameof(Opacity));
            }
        }

        /// <summary>
        /// Throws on a null address. AuditViewModel must be non-null with a SyncContext, because
        /// the name-apply path posts through that context.
        /// </summary>
        public Formula(IAuditViewModel auditViewModel, ExcelAddress address, FormulaToken creationToken)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }

            Debug.Assert(auditViewModel.SyncContext != null);

            AuditViewModel = auditViewModel;
            Address = address;
            Tokens = new ObservableCollection<FormulaToken>();

            _appliedName = auditViewModel.ExcelComponent.GetCellName(address);
            _appliedComment = auditViewModel.ExcelComponent.GetCellComment2(address);

            
            // Without a supplied token, the creation token shows the cell's defined name, or the
            // address text when there is none.
            CreationToken = creationToken ?? new FormulaToken(this, AppliedName ?? Address.ToString());
            // Keeps bindings to CreationTokenName current whenever the token's text changes, for
            // example when a name is applied.
            CreationToken.PropertyChanged += (s, e) => OnPropertyChanged(nameof(CreationTokenName));
            
            SelectedColor = Brushes.Black;
            SyncContext = auditViewModel.SyncContext;
        }
              
        public IAuditViewModel AuditViewModel { get; private set; }
        public string Sheet { get { return Address.Sheet; } }
        public string Workbook { get { return Address.Book; } }
        public string Column { get { return Address.Column; } }
        public string Row { get { return Address.Row; } }
        /// <summary>
        /// Column and row only, with no sheet or book, for example "B7".
        /// </summary>
        public string Name { get { return Column + Row; } }

		/// <summary>
		/// Example: book "Book1", sheet "Data", column B, row 7 gives "Book1!Data!$B$7". Without a
		/// sheet it gives "$B$7", and the book is then omitted even if one is set.
		/// </summary>
		public string FullName {
			get {
				var stringBuilder = new StringBuilder();
				if (!string.IsNullOrEmpty(Sheet)) {
					if (!string.IsNullOrEmpty(Workbook)) {
						stringBuilder.Append(Workbook);
						stringBuilder.Append("!");
					}
					stringBuilder.Append(Sheet);
					stringBuilder.Append("!");
				}
				stringBuilder.Append("$");
				stringBuilder.Append(Column);
				stringBuilder.Append("$");
				stringBuilder.Append(Row);
				return stringBuilder.ToString();
			}
		}

		/// <summary>
		/// Example: "Data!$B$7 (Total)" when the name Total is applied, otherwise just FullName.
		/// </summary>
		public string CombinedName {
			get {
				if (string.IsNullOrEmpty(AppliedName)) {
					return FullName;
				}

				return FullName + " (" + AppliedName + ")";
			}
		}

		public ObservableCollection<FormulaToken> Tokens { get; protected set; }
        public string Value { get; set; }

        /// <summary>
        /// The token at startIndex is checked too, so a caller on a reference token must pass its
        /// index plus one to move on. If this formula has no more references, the search continues
        /// from the first token of each following formula. It returns null after the last formula.
        /// </summary>
        public FormulaToken GetNextFormulaToken(int startIndex)
        {
            // Find next ref on the same formula
            for (var idx = startIndex; idx < Tokens.Count; idx++)
            {
                if (Tokens[idx].IsCellReference)
                {
                    return Tokens[idx];
                }
            }

            // Find next ref on subsequent formulae
            var formula = GetNextFormula();
            if (formula == null)
            {
                return null;
            }
            else
            {
                return formula.GetNextFormulaToken(0);
            }            
        }

        /// <summary>
        /// startIndex must be below Tokens.Count or the indexer throws. A formula with no tokens is
        /// passed over, because its search starts at -1 and the loop never runs.
        /// </summary>
        public FormulaToken GetPreviousFormulaToken(int startIndex)
        {
            // Find previous ref on the same formula
            for (var idx = startIndex; idx >= 0; idx--)
            {
                if (Tokens[idx].IsCellReference)
                {
                    return Tokens[idx];
                }
            }

            // Find previous ref on preceding formulae
            var formula = GetPreviousFormula();
            if (formula == null)
            {
                return null;
            }
            else
            {
                return formula.GetPreviousFormulaToken(formula.Tokens.Count - 1);
            }
        }

        /// <summary>
        /// IndexOf returns -1 when this formula is not in the list, and that also gives null.
        /// </summary>
        public Formula GetNextFormula()
        {
            int nextIndex = AuditViewModel.Formulas.IndexOf(this);
            if (nextIndex >= 0 && nextIndex < AuditViewModel.Formulas.Count - 1)
            {
                return AuditViewModel.Formulas[nextIndex + 1];
            }
            else
            {
                return null;
            }
        }

        public Formula GetPreviousFormula()
        {
            int previousIndex = AuditViewModel.Formulas.IndexOf(this);
            if (previousIndex > 0)
            {
                return AuditViewModel.Formulas[previousIndex - 1];
            }
            else
            {
                return null;
            }
        }

        private string _appliedName;
        /// <summary>
        /// The setter does not store the value. The backing field and the change notifications are
        /// set later in _applyNameToWorkbook, only after Excel accepts the name. The metering tag
        /// is sent whether or not the name is accepted.
        /// </summary>
        public string AppliedName
        {
            get { return _appliedName; }
            set
            {
                if (_appliedName == value)
                {
                    return;
                }

                ApplyNameToWorkbook(value);

                MeteringUtil.SendMeteringTail(MeteringUtil.MeteringAction.Name);
            }
        }

        public bool IsInvalidName
        {
            get { return _isInvalidName; }
            set
            {
                if (_isInvalidName == value)
                {
                    return;
                }

                _isInvalidName = value;
                OnPropertyChanged(nameof(IsInvalidName));
            }
        }

        private bool _isInvalidName = false;

        /// <summary>
        /// IsInvalidName follows this value: any non-empty message makes it true, and null or empty
        /// makes it false.
        /// </summary>
        public string NameErrorString
        {
            get { return _nameErrorString; }
            set
            {
                if (_nameErrorString == value)
                {
                    return;
                }

                _nameErrorString = value;
                IsInvalidName = !string.IsNullOrEmpty(value);
                OnPropertyChanged(nameof(NameErrorString));
            }
        }

        private string _nameErrorString;

        /// <summary>
        /// The previous IsBusy value is captured and restored when the work ends, so nested busy
        /// periods keep the outer state. In process the call runs on the caller's thread; otherwise
        /// it is queued to the thread pool.
        /// </summary>
        public void ApplyNameToWorkbook(string value)
        {
            var busy = AuditViewModel.IsBusy;
            AuditViewModel.IsBusy = true;

            if (AuditViewModel.IsInProcess)
            {
                _applyNameToWorkbook(value, busy);
            }
            else
            {
                ThreadPool.QueueUserWorkItem(obj =>
                {
                    _applyNameToWorkbook(value, busy);
                });
            }
        }

        /// <summary>
        /// Interprets the text Excel returns. A reply containing either of the listed messages
        /// counts as success. A number below 0 becomes "Invalid Name" and any other number becomes
        /// null. Other text stays as the error. For example, "-1" gives "Invalid Name", "0" gives
        /// null, and null stays null.
        /// </summary>
        private void _applyNameToWorkbook(string value, bool busy)
        {
            string[] cannotFindTxts = new string[] { "cannot find any references to replace" 
                , "\u627e\u4e0d\u5230\u53c3\u7167\u4ee5\u53d6\u4ee3"
            };

            var result = AuditViewModel.ExcelComponent.SetCellName(Address, value, AuditViewModel.ApplyNameToWorkbook);
            if (result != null && result.ToString() != string.Empty)
            {
                var s = result.ToString();
                var logLine = $"SetCellName returns {s}";
                InfrastructureLogger.SafeWrite(TraceLevel.Info, logLine);

                Trace.WriteLine(logLine);

                foreach (string cannotFindTxt in cannotFindTxts)
                {
                    if (s.Contains(cannotFindTxt))
                    {
                        result = string.Empty;
                        break;
                    }
                }
            }

            // An empty reply gives "". TryParse fails on it, so NameErrorString is set to "" and
            // IsInvalidName stays false.
            var errorString = ((result != null) ? result.ToString().Trim() : null);
            double num = 0.0;
            if (double.TryParse(errorString, out num))
            {
                if (num < 0.0)
                {
                    errorString = "Invalid Name";
                }
                else
                {
                    errorString = null;
                }
            }

            // In dependents-tree mode, if the start cell no longer matches the current cell, only
            // the busy flag is restored and nothing is shown or renamed.
            if (AuditViewModel.AuditMode == AuditMode.DependentsTree)
            {
                if (!AuditViewModel.HasStartCell || AuditViewModel.StartCell != AuditViewModel.CurrentCell)
                {
                    AuditViewModel.IsBusy = busy;
                    return;
                }
            }

            // Posting through the sync context makes these bound properties change on that
            // context's thread, even when this method ran on a pool thread.
            SyncContext.Post(o =>
            {
                try
                {
                    NameErrorString = errorString;
                    // Every token across all formulas that resolves to this address takes the new
                    // name, and so does the start formula's creation token. The notifications are
                    // raised here by hand because the setter stores nothing.
                    if (!IsInvalidName && _appliedName != value)
                    {
                        this._appliedName = value;
                        foreach (Formula formula in this.AuditViewModel.Formulas)
                        {
                            foreach (FormulaToken token in formula.Tokens)
                            {
                                if (token.TryGetAddress() != this.Address)
                                {
                                    continue;
                                }
                                token.Text = this.AppliedName;
                            }
                            if (formula.IsStart)
                            {
                                FormulaToken creationToken = formula.CreationToken;
                                if (creationToken.TryGetAddress() == this.Address)
                                {
                                    creationToken.Text = this.AppliedName;
                                }
                            }
                        }

                        OnPropertyChanged(nameof(AppliedName));
                        OnPropertyChanged(nameof(CombinedName));
                        OnPropertyChanged(nameof(HasAppliedName));
                    }
                }
                catch (Exception ex)
                {
                    ex.Log(MethodBase.GetCurrentMethod());
                }
                // Runs after the try block, so the busy flag is restored even when applying the
                // update throws.
                AuditViewModel.IsBusy = busy;
            }, null);
        }

        private string _appliedComment;
        public string AppliedComment
        {
            get { return _appliedComment; }
            // Unlike the name, the comment is stored and written to Excel synchronously on the
            // calling thread.
            set
            {
                if (_appliedComment == value)
                {
                    return;
                }

                _appliedComment = value;
                AuditViewModel.ExcelComponent.SetCellComment(Address, value);
                OnPropertyChanged(nameof(AppliedComment));

                MeteringUtil.SendMeteringTail(MeteringUtil.MeteringAction.Comment);
            }
        }

        private bool _isActive;
        public bool IsActive
        {
            get
            {
                return _isActive;
            }

            set
            {
                if (_isActive == value)
                {
                    return;
                }

                _isActive = value;
                OnPropertyChanged(nameof(IsActive));
            }
        }

        private bool _isStart;
        public bool IsStart
        {
            get
            {
                return _isStart;
            }

            set
            {
                if (_isStart == value)
                {
                    return;
                }

                _isStart = value;
                OnPropertyChanged(nameof(IsStart));
            }
        }

        private bool _isStartTrace;
        public bool IsStartTrace
        {
            get
            {
                return _isStartTrace;
            }

            set
            {
                if (_isStartTrace == value)
                {
                    return;
                }

                _isStartTrace = value;
                OnPropertyChanged(nameof(IsStartTrace));
            }
        }

        private bool _isEndTrace;
        public bool IsEndTrace
        {
            get
            {
                return _isEndTrace;
            }

            set
            {
                if (_isEndTrace == value)
                {
                    return;
                }

                _isEndTrace = value;
                OnPropertyChanged(nameof(IsEndTrace));
            }
        }

        public Brush SelectedColor { get; set; }

        public bool HasAppliedName
        {
            get
            {
                return !string.IsNullOrEmpty(AppliedName);
            }
        }

        private FormulaToken _selectedToken;
        public FormulaToken SelectedToken
        {
            get
            {
                return _selectedToken;
            }
            set
            {
                if (_selectedToken == value)
                {
                    return;
                }

                _selectedToken = value;
                OnPropertyChanged(nameof(SelectedToken));
            }
        }

        public FormulaToken CreationToken { get; private set; }

        /// <summary>
        /// Returns null when there is no creation token. The constructor always sets one, though.
        /// </summary>
        public string CreationTokenName
        {
            get
            {
                if (CreationToken == null)
                {
                    return null;
                }

                return CreationToken.Text;
            }
        }

        public ExcelAddress Address { get; private set; }

        public override string ToString()
        {
            return Address.ToString();
        }

        public ISyncContext SyncContext { get; set; }
    }
}
