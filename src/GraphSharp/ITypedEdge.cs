using System;

namespace GraphSharp
{
    /// <summary>
    /// Enumerates the possible edge types.
    /// </summary>
    public enum EdgeTypes
    {
        /// <summary>
        /// Indicates a general edge independet of the graph topology.
        /// </summary>
        General,
        /// <summary>
        /// Indicates an edge that defines a hierarchy on the graph.
        /// </summary>
        Hierarchical
    }

    /// <summary>
    /// Represents a typed edge.
    /// </summary>
    public interface ITypedEdge<TVertex>
    {
        /// <summary>
        /// Gets the type of the edge.
        /// </summary>
        EdgeTypes Type { get; }
    }
}
