/*
 * A formula control with two bool dependency properties, ShowValue and AllowScrolling, which can
 * be set or bound from markup. Both start as false. FormulaTokenView looks up this control as its
 * parent and scrolls it into view when a token gets focus.
 */
using Talrotro.OfficeTools.Audit.ViewModels;
using Talrotro.OfficeTools.Infrastructure.Common.Extensions;
using System.Windows;
using System.Windows.Controls;

namespace Talrotro.OfficeTools.Audit.Views
{
	/// <summary>
	/// Interaction logic for FormulaView.xaml
	/// </summary>
	public partial class FormulaView : UserControl
	{
		/// <summary>
		/// The change callback does nothing.
		/// </summary>
		public static readonly DependencyProperty ShowValueProperty =
			DependencyProperty.Register(
				"ShowValue",
				typeof(bool),
				typeof(FormulaView),
				new PropertyMetadata((d, e) =>
					{
					}));

		/// <summary>
		/// There is no change callback, so a new value takes effect only through bindings that read
		/// it.
		/// </summary>
		public static readonly DependencyProperty AllowScrollingProperty =
			DependencyProperty.Register(
				"AllowScrolling",
				typeof(bool),
				typeof(FormulaView));

		public FormulaView()
		{
			InitializeComponent();
		}

		public bool ShowValue
		{
			get { return (bool)GetValue(ShowValueProperty); }
			set { SetValue(ShowValueProperty, value); }
		}

		public bool AllowScrolling
		{
			get { return (bool)GetValue(AllowScrollingProperty); }
			set { SetValue(AllowScrollingProperty, value); }
		}
	}
}
