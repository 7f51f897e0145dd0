/*
 * Links each formula token control with its FormulaToken data context, so that keyboard focus and
 * the token's HasFocus flag stay in step. Enter runs the token's select command. Gaining focus
 * records the control as the audit view's focused view and scrolls it into view. When HasFocus is
 * set from code, the control takes the keyboard focus. Up and Down move focus to the next token in
 * that direction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Talrotro.OfficeTools.Audit.ViewModels;
using Talrotro.OfficeTools.Infrastructure.Common.Extensions;

namespace Talrotro.OfficeTools.Audit.Views
{
	/// <summary>
	/// Interaction logic for FormulaTokenView.xaml
	/// </summary>
	public partial class FormulaTokenView : UserControl
	{
		public FormulaTokenView()
		{
			InitializeComponent();
			this.Loaded += (o, e) =>
			{
				// The data context is read once at load, and every handler below keeps that same
				// object.
				var dataContext = (FormulaToken)this.DataContext;
				bool hasKeyboardFocus = false;

				this.PreviewKeyDown += (s, e3) =>
				{
					// If Enter is pressed we want to
					// execute command to trigger
					// selection event on this token.
					if (e3.Key == Key.Return)
					{
						var commandToExecute = dataContext.SelectCommand;
						if (commandToExecute != null &&
							commandToExecute.CanExecute(null))
						{
							commandToExecute.Execute(null);
							e3.Handled = true;
						}
					}
				};

				this.GotKeyboardFocus += (s, e2) =>
				{
					dataContext.OwnerFormula.AuditViewModel.FocusedView = this;
					// This flag is set before HasFocus so that the PropertyChanged handler below
					// sees that focus is already here and does not call Focus again.
					hasKeyboardFocus = true;
					dataContext.HasFocus = true;
					var parent = this.GetVisualOrLogicalParent<FormulaView>();
					parent.BringIntoView();
					this.BringIntoView();
				};

				this.LostKeyboardFocus += (s, e2) =>
				{
					// The focused view is cleared only if it still points to this control, so a
					// view that another token has already recorded is not overwritten.
					if (dataContext.OwnerFormula.AuditViewModel.FocusedView == this)
					{
						dataContext.OwnerFormula.AuditViewModel.FocusedView = null;
					}
					hasKeyboardFocus = false;

					dataContext.HasFocus = false;
				};

				dataContext.PropertyChanged += (s, e2) =>
				{
					if (e2.PropertyName == "HasFocus" &&
						!hasKeyboardFocus &&
						dataContext.HasFocus)
					{
						this.Focus();
						Keyboard.Focus(this);
					}
				};

				if (dataContext.OwnerFormula.SelectedToken == dataContext)
				{
					this.BringIntoView();
				}
			};
		}

		/// <summary>
		/// Any other key, or no element found in that direction, leaves the event unhandled.
		/// </summary>
		private void FormulaTokenView_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			FrameworkElement elem = null;

			switch (e.Key)
			{
				case Key.Up:
					elem = this.PredictFocus(FocusNavigationDirection.Up) as FrameworkElement;
					break;
				case Key.Down:
					elem = this.PredictFocus(FocusNavigationDirection.Down) as FrameworkElement;
					break;
				default:
					break;
			}

			if (elem != null)
			{
				elem.Focus();
				e.Handled = true;
			}
		}
	}
}
