// Stand-in for GraphX (not served here): the members PrilaNex.net's DataFlowContext uses to
// describe its graphs (vertex and edge bases, a logic core holding the graph and the chosen
// layout, overlap removal and edge routing settings). Laying the graph out on screen is the work
// of GraphX's WPF controls, which the add-in's windows do not use here.
using System.Collections.Generic;
using GraphX.PCL.Common.Enums;
using GraphX.PCL.Common.Interfaces;
using GraphX.PCL.Logic.Algorithms.LayoutAlgorithms;
using GraphX.PCL.Logic.Algorithms.OverlapRemoval;
using QuickGraph;

namespace GraphX.PCL.Common.Enums
{
    public enum LayoutAlgorithmTypeEnum { EfficientSugiyama, SimpleTree, Tree, Sugiyama, KK, FR, Circular, Custom }
    public enum OverlapRemovalAlgorithmTypeEnum { FSA, OneWayFSA, None }
    public enum EdgeRoutingAlgorithmTypeEnum { None, SimpleER, Bundling, PathFinder }
    public enum LayoutDirection { TopToBottom, BottomToTop, LeftToRight, RightToLeft }
}

namespace GraphX.PCL.Common.Interfaces
{
    public interface IGraphXVertex
    {
        long ID { get; set; }
    }

    public interface IGraphXEdge<TVertex> : IEdge<TVertex>
    {
        long ID { get; set; }
        double Weight { get; set; }
    }

    public interface ILayoutParameters { }

    public interface IOverlapRemovalParameters { }
}

namespace GraphX.PCL.Common.Models
{
    /// <summary>Base of the graph's vertices: an id the layout keys its positions on.</summary>
    public abstract class VertexBase : IGraphXVertex
    {
        static long nextId;

        protected VertexBase()
        {
            ID = System.Threading.Interlocked.Increment(ref nextId);
        }

        public long ID { get; set; }
    }

    /// <summary>Base of the graph's edges: source, target and a weight for the layout.</summary>
    public abstract class EdgeBase<TVertex> : IGraphXEdge<TVertex>
    {
        protected EdgeBase(TVertex source, TVertex target, double weight = 1)
        {
            Source = source;
            Target = target;
            Weight = weight;
        }

        public long ID { get; set; }
        public TVertex Source { get; set; }
        public TVertex Target { get; set; }
        public double Weight { get; set; }
    }
}

namespace GraphX.PCL.Logic.Algorithms.LayoutAlgorithms
{
    public enum SugiyamaEdgeRoutings { Traditional, Orthogonal }

    public class LayoutParametersBase : ILayoutParameters { }

    public class EfficientSugiyamaLayoutParameters : LayoutParametersBase
    {
        public LayoutDirection Direction { get; set; }
        public double VertexDistance { get; set; } = 15;
        public double LayerDistance { get; set; } = 15;
        public SugiyamaEdgeRoutings EdgeRouting { get; set; }
    }

    public class SimpleTreeLayoutParameters : LayoutParametersBase
    {
        public LayoutDirection Direction { get; set; }
        public double VertexGap { get; set; } = 10;
        public double LayerGap { get; set; } = 10;
        public bool OptimizeWidthAndHeight { get; set; }
    }
}

namespace GraphX.PCL.Logic.Algorithms.OverlapRemoval
{
    public class OverlapRemovalParameters : IOverlapRemovalParameters
    {
        public float HorizontalGap { get; set; } = 10;
        public float VerticalGap { get; set; } = 10;
    }
}

namespace GraphX.PCL.Logic.Models
{
    /// <summary>Creates the settings object of each algorithm.</summary>
    public class AlgorithmFactory
    {
        public ILayoutParameters CreateLayoutParameters(LayoutAlgorithmTypeEnum algorithmType)
        {
            switch (algorithmType)
            {
                case LayoutAlgorithmTypeEnum.EfficientSugiyama:
                    return new EfficientSugiyamaLayoutParameters();
                case LayoutAlgorithmTypeEnum.SimpleTree:
                case LayoutAlgorithmTypeEnum.Tree:
                    return new SimpleTreeLayoutParameters();
                default:
                    return new LayoutParametersBase();
            }
        }

        public IOverlapRemovalParameters CreateOverlapRemovalParameters(OverlapRemovalAlgorithmTypeEnum algorithmType)
        {
            return new OverlapRemovalParameters();
        }
    }

    /// <summary>
    /// Holds a graph and how it is to be laid out (the GraphArea control of GraphX reads it).
    /// </summary>
    public class GXLogicCore<TVertex, TEdge, TGraph>
        where TVertex : class, IGraphXVertex
        where TEdge : class, IGraphXEdge<TVertex>
        where TGraph : class, IMutableBidirectionalGraph<TVertex, TEdge>
    {
        public TGraph Graph { get; set; }
        public AlgorithmFactory AlgorithmFactory { get; } = new AlgorithmFactory();
        public LayoutAlgorithmTypeEnum DefaultLayoutAlgorithm { get; set; }
        public ILayoutParameters DefaultLayoutAlgorithmParams { get; set; }
        public OverlapRemovalAlgorithmTypeEnum DefaultOverlapRemovalAlgorithm { get; set; }
        public IOverlapRemovalParameters DefaultOverlapRemovalAlgorithmParams { get; set; }
        public EdgeRoutingAlgorithmTypeEnum DefaultEdgeRoutingAlgorithm { get; set; }
        public bool EdgeCurvingEnabled { get; set; }
        public bool AsyncAlgorithmCompute { get; set; }
    }
}
