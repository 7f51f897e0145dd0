/*
 * A GraphSharp layout control fixed to the cell vertex, edge and graph types.
 */
using GraphSharp.Controls;

namespace Talrotro.OfficeTools.Audit.Graph
{
    public class CellGraphLayout : GraphLayout<CellVertex, CellEdge, CellGraph>
    {
    }
}
