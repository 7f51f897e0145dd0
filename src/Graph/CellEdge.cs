/*
 * A QuikGraph edge between two cell vertices that also carries a string ID fixed at construction.
 */
using QuikGraph;

namespace Talrotro.OfficeTools.Audit.Graph
{
    public class CellEdge : Edge<CellVertex>
    {
        public string ID { get; private set; }
        public CellEdge(string id, CellVertex source, CellVertex target) :base(source, target)
        {
            ID = id;
        }
    }
}
