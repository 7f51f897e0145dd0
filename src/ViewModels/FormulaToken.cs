/*
 * One piece of formula text shown in the audit view, which can be a cell reference the user can
 * click. It remembers its owning formula, which is set once. It also carries a separate, settable
 * Formula, plus flags for reference status and focus. Each flag raises change notifications only
 * when its value differs. Its select command sends the token to the owning formula's
 * AuditViewModel. Formula subscribes to its creation token's changes to refresh CreationTokenName.
 */
using System.Windows.Input;
using Talrotro.OfficeTools.Infrastructure.Common.Types;

namespace Talrotro.OfficeTools.Audit.ViewModels
{
    public class FormulaToken : NotifyPropertyChangedBase
    {
        private string _text;
        private bool _isCellReference;
        private Formula _formula;
        private bool _hasFocus;

        public FormulaToken(Formula ownerFormula, string text)
        {
            this.OwnerFormula = ownerFormula;
            this.Text = text;

            // The second delegate always returns true, so the command is always enabled.
            this.SelectCommand = new DelegateCommand(
                e =>
                {
                    OwnerFormula.AuditViewModel.SelectFormulaToken(this);
                },
                e =>
                {
                    return true;
                });
        }

        /// <summary>
        /// The formula whose Tokens hold this token. Address resolution takes a missing book and
        /// sheet from it.
        /// </summary>
        public Formula OwnerFormula { get; private set; }

        public string Text
        {
            get { return _text; }
            set
            {
                if (_text == value)
                {
                    return;
                }

                _text = value;
                OnPropertyChanged(nameof(Text));
            }
        }

        /// <summary>
        /// Formula's next and previous token navigation stops only on tokens where this is true.
        /// </summary>
        public bool IsCellReference
        {
            get { return _isCellReference; }
            set
            {
                if (_isCellReference == value)
                {
                    return;
                }

                _isCellReference = value;
                OnPropertyChanged(nameof(IsCellReference));
            }
        }

        /// <summary>
        /// HasFormula is derived from this value, so it is notified together with it.
        /// </summary>
        public Formula Formula
        {
            get { return _formula; }
            set
            {
                if (_formula == value)
                {
                    return;
                }

                _formula = value;
                OnPropertyChanged(nameof(Formula));
                OnPropertyChanged(nameof(HasFormula));
            }
        }

        public bool HasFormula
        {
            get { return this.Formula != null; }
        }

        public ICommand SelectCommand { get; private set; }

        public bool HasFocus
        {
            get
            {
                return _hasFocus;
            }

            set
            {
                if (_hasFocus == value)
                {
                    return;
                }

                _hasFocus = value;
                OnPropertyChanged(nameof(HasFocus));
            }
        }
    }
}
