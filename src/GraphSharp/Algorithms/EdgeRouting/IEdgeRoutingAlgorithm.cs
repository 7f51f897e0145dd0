using QuikGraph;
using QuikGraph.Algorithms;
using System.Collections.Generic;
using System.Windows;

namespace GraphSharp.Algorithms.EdgeRouting
{
    /// <summary>
    /// An algorithm that performs edge routing.
    /// </summary>
    /// <typeparam name="TVertex">The type of the vertices of the graph.</typeparam>
    /// <typeparam name="TEdge">The type of the edges of the graph.</typeparam>
    /// <typeparam name="TGraph">The type of the graph.</typeparam>
    public interface IEdgeRoutingAlgorithm<TVertex, TEdge, TGraph> : IAlgorithm<TGraph>
        where TEdge : IEdge<TVertex>
        where TGraph : IVertexAndEdgeListGraph<TVertex, TEdge> 
    {
        /// <summary>
        /// Gets the calculated routes for the edges.
        /// </summary>
        IDictionary<TEdge, Point[]> EdgeRoutes { get; }
    }
}
