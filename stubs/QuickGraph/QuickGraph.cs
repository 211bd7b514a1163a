// Stand-in for QuickGraph (not served here): QuickGraph's names for the graph types
// PrilaNex.net uses, handed on to QuikGraph, its maintained successor.

namespace QuickGraph
{
    /// <summary>An edge between two vertices (QuickGraph's IEdge).</summary>
    public interface IEdge<TVertex> : QuikGraph.IEdge<TVertex>
    {
    }

    /// <summary>A directed graph that also indexes the in-edges of each vertex.</summary>
    public class BidirectionalGraph<TVertex, TEdge> : QuikGraph.BidirectionalGraph<TVertex, TEdge>
        where TEdge : IEdge<TVertex>
    {
    }
}
