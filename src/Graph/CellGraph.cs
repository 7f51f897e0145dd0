/*
 * A bidirectional QuikGraph graph over cell vertices and edges; the constructors only pass the
 * parallel-edge and capacity settings on to the base.
 */
using QuikGraph;

namespace Talrotro.OfficeTools.Audit.Graph
{
    public class CellGraph : BidirectionalGraph<CellVertex, CellEdge>
    {
        public CellGraph():base() { }
        public CellGraph(bool allowParallelEdges ) : base(allowParallelEdges) { }
        public CellGraph(bool allowParallelEdges, int vertexCapacity) : base(allowParallelEdges, vertexCapacity) { }

    }
}
