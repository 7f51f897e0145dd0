/*
 * Lets a click on a formula in the trace move Excel to that formula's cell. The same click also
 * raises a bubbling Navigate routed event with the address, so that parent elements can respond.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Talrotro.OfficeTools.Audit.ViewModels;
using Talrotro.Util;

namespace Talrotro.OfficeTools.Audit.Views
{
	/// <summary>
	/// Interaction logic for FormulaTraceView.xaml
	/// </summary>
	public partial class FormulaTraceView : UserControl
	{
		public static readonly RoutedEvent NavigateEvent =
			EventManager.RegisterRoutedEvent("Navigate", RoutingStrategy.Bubble, typeof(ExcelNavigationEventHandler), typeof(FormulaTraceView));

		public event ExcelNavigationEventHandler Navigate
		{
			add { AddHandler(NavigateEvent, value); }
			remove { RemoveHandler(NavigateEvent, value); }
		}

		public delegate void ExcelNavigationEventHandler(object sender, ExcelNavigationEventArgs e);

		public FormulaTraceView()
		{
			InitializeComponent();
		}

		private void TextBlockPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// A click on an element whose data context is not a Formula is ignored.
			Formula formula = ((FrameworkElement)sender).DataContext as Formula;
			if (formula == null)
			{
				return;
			}
			// The view model moves to the cell before the routed event goes up to the parents.
			formula.AuditViewModel.NavigateToCell(formula.Address);

			var newEventArgs = new ExcelNavigationEventArgs(FormulaTraceView.NavigateEvent, formula.Address);
			RaiseEvent(newEventArgs);
		}
	}

	/// <summary>
	/// Routed event data that carries the Excel address being navigated to.
	/// </summary>
	public class ExcelNavigationEventArgs : RoutedEventArgs
	{
		public ExcelNavigationEventArgs(RoutedEvent routedEvent, ExcelAddress addr) : base(routedEvent)
		{
			this.Address = addr;
		}

		public ExcelAddress Address { get; private set; }
	}
}
