// Plain stand-ins for the vendor's WPF controls, the zoom control and the graph renderer, which
// cannot be had here. They let the panel's XAML and code build and run; they draw nothing of
// their own.
using System.Windows.Controls;

namespace Talrotro.OfficeTools.WPF.Controls
{
    /// <summary>
    /// Stand-in for the vendor's expander with two headers: a plain Expander.
    /// </summary>
    public class DualHeaderExpander : Expander
    {
    }
}

namespace WPFExtensions.Controls
{
    /// <summary>
    /// Stand-in for the zoom control: shows its content as it is.
    /// </summary>
    public class ZoomControl : ContentControl
    {
    }
}

namespace GraphSharp.Controls
{
    /// <summary>
    /// Stand-in for the graph layout control: a control that draws nothing.
    /// </summary>
    public class GraphLayout<TVertex, TEdge, TGraph> : Control
    {
    }
}
