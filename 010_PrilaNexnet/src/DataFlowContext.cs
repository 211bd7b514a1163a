/*
 * Builds an interactive data-flow view of the active Excel workbook. Load asks the native
 * calculation handler for a data-flow graph and turns each reported cell block into a Vertex
 * linked to its precedents. It adds plain vertices for input ranges that no formula produces, then
 * fuses vertices feeding the same input range into FusedVertex nodes, giving one GraphX/QuickGraph
 * graph per sub-graph. Each graph gets its own LogicCore, with layout chosen by whether it has
 * edges, and a SortedProcess that orders the fused vertices and computes edge lanes and WPF
 * geometries for the flat view. Load must run before SetCore, SetCoreSorting or the view switch,
 * which all read the lists it fills.
 */
using GraphX.PCL.Common.Enums;
using GraphX.PCL.Common.Interfaces;
using GraphX.PCL.Common.Models;
using GraphX.PCL.Logic.Algorithms.LayoutAlgorithms;
using GraphX.PCL.Logic.Algorithms.OverlapRemoval;
using GraphX.PCL.Logic.Models;
using Microsoft.Office.Interop.Excel;
using QuickGraph;
using PrilaNex.net.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Graph = PrilaNex.net.DataFlowContext.Graph;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using ExcelDna.Integration;
using PrilaNex.AppModel;

namespace PrilaNex.net {
    /// <summary>
    /// View model for the data-flow window. After a single Load, Cores and SortedProcesses hold one
    /// entry per sub-graph, in the same order.
    /// </summary>
    class DataFlowContext : WindowContext {
        public List<SortedProcess> SortedProcesses { get; private set; } = new List<SortedProcess>();
        /// <summary>
        /// Bound list of per-sub-graph logic cores; ShowGraphList depends on its count.
        /// </summary>
        public ObservableCollection<LogicCore> Cores { get; private set; } = new ObservableCollection<LogicCore>();

        /// <summary>
        /// Only the view-switch command is created here; both lists stay empty until Load runs.
        /// </summary>
        public DataFlowContext() {
            this.SwitchViewCommand = new DelegateCommand(OnSwitchViewCommandExecuted);
        }

        /// <summary>
        /// True while the flat, topologically ordered list is shown and false for the graph layout.
        /// It is a plain auto-property, so whoever changes it must raise the notification, as the
        /// switch command does.
        /// </summary>
        public bool ViewTopologicalOrder { get; set; }
        /// <summary>
        /// Button label naming the view the user would switch to, not the one currently shown.
        /// </summary>
        public string ViewSwitchContent {
            get {
                if (!this.ViewTopologicalOrder) {
                    return "Switch to flat view";
                }
                return "Switch to graphical view";
            }
        }

        /// <summary>
        /// Sorted process shown in the flat view; set through SetCoreSorting so that the change
        /// notification is raised.
        /// </summary>
        public SortedProcess SelectedCoreSorting { get; set; }

        /// <summary>
        /// Finds the SortedProcess built for the given core by reference. First throws
        /// InvalidOperationException when nothing matches, for example before Load or with a null
        /// core, so callers must pass one of the cores in Cores.
        /// </summary>
        public void SetCoreSorting(LogicCore core) {
            this.SelectedCoreSorting = this.SortedProcesses.First(a => a.Core == core);
            this.RaisePropertyChanged("SelectedCoreSorting");
        }

        public DelegateCommand SwitchViewCommand { get; private set; }

        /// <summary>
        /// Toggles between the graph view and the flat view. On entering the flat view it loads the
        /// sorting for SelectedCore, so SelectedCore must already be a loaded core. Label and flag
        /// notifications are raised last so bindings see the final state.
        /// </summary>
        private void OnSwitchViewCommandExecuted(DelegateCommand command) {
            this.ViewTopologicalOrder = !this.ViewTopologicalOrder;
            if (this.ViewTopologicalOrder) {
                this.SetCoreSorting(this.SelectedCore);
            }
            this.RaisePropertyChanged("ViewSwitchContent");
            this.RaisePropertyChanged("ViewTopologicalOrder");
        }

        /// <summary>
        /// Fills Cores and SortedProcesses from the workbook: each graph becomes a core, and a
        /// graph with a null or empty name is shown as Main.
        /// </summary>
        public void Load() {
            // BuildGraph returns null when no data-flow handle is returned; that is treated as
            // an empty list.
            var graphs = this.BuildGraph();

            foreach (var graph in graphs ?? new List<Graph>()) {
                // The core is created before its graph is assigned because CreateCore only needs
                // to know whether edges exist to pick Sugiyama or simple-tree layout; Last() is
                // the core just added.
                this.Cores.Add(CreateCore(graph.EdgeCount > 0));
                this.Cores.Last().Graph = graph;
                if (string.IsNullOrEmpty(graph.Name)) {
                    this.Cores.Last().Name = "Main";
                }
                else {
                    this.Cores.Last().Name = graph.Name;
                }
            }

            // Sorting runs after all cores exist because it iterates Cores. ShowGraphList is then
            // re-evaluated since the core count changed.
            this.BuildTopologicalOder();
            this.RaisePropertyChanged("ShowGraphList");
        }

        /// <summary>
        /// Builds one SortedProcess per core by ordering fused vertices with FusedVertexComparer
        /// and then laying out lanes. The returned width (lanes times 25) is written to every fused
        /// vertex, so all rows of the flat view share one edge-column width.
        /// </summary>
        private void BuildTopologicalOder() {
            foreach (var core in this.Cores) {
                var sortedProcess = new SortedProcess(TopologicalSorter.ToplogicalSort(core.Graph.Vertices, new FusedVertexComparer(core)),
                    core);
                double maxProps = sortedProcess.CalculateEdgeProps();
                foreach (var item in sortedProcess) {
                    item.MaxEdgeWidth = maxProps;
                }

                this.SortedProcesses.Add(sortedProcess);
            }
        }

        /// <summary>
        /// The graph list is shown only for more than one sub-graph; a null Cores or a single entry
        /// hides it.
        /// </summary>
        public bool ShowGraphList => (this.Cores?.Count ?? 0) > 1;

        /// <summary>
        /// Selects the first core; Cores[0] throws ArgumentOutOfRangeException if Load produced no
        /// graph.
        /// </summary>
        public void SetCore() {
            this.SelectedCore = this.Cores[0];
            this.RaisePropertyChanged("SelectedCore");
        }

        public LogicCore SelectedCore { get; set; }

        public ObservableCollection<VertexMenuItem> MenuItems { get; private set; }

        /// <summary>
        /// Orders two fused vertices by a direct edge between them in the core's graph, so a source
        /// sorts before its target. Vertices with no direct edge compare as equal.
        /// </summary>
        private class FusedVertexComparer : IComparer<FusedVertex> {
            private LogicCore core;

            public FusedVertexComparer(LogicCore core) {
                this.core = core;
            }

            public int Compare(FusedVertex x, FusedVertex y) {
                Edge e;
                // An edge from x to y means x feeds y, so x goes first.
                if (this.core.Graph.TryGetEdge(x, y, out e)) {
                    return -1;
                }
                if (this.core.Graph.TryGetEdge(y, x, out e)) {
                    return 1;
                }
                return 0;
            }
        }

        /// <summary>
        /// Orders raw vertices inside one fused vertex: a vertex listing the other as a precedent
        /// sorts after it, and unrelated vertices compare as equal.
        /// </summary>
        private class VertexComparer : IComparer<Vertex> {
            public int Compare(Vertex x, Vertex y) {
                if (x.Precedents.Contains(y)) {
                    return 1;
                }
                if (y.Precedents.Contains(x)) {
                    return -1;
                }
                return 0;
            }
        }

        /// <summary>
        /// Fused vertices of one core in sorted order, plus the lane layout used to draw edges
        /// beside them in the flat view.
        /// </summary>
        internal class SortedProcess : List<FusedVertex> {
            public SortedProcess(IEnumerable<FusedVertex> list, LogicCore core) {
                this.AddRange(list);
                this.Core = core;
            }

            public List<FusedVertex> Process { get; set; }
            public LogicCore Core { get; set; }

            /// <summary>
            /// Flattens every raw vertex of every fused vertex in list order, so each raw vertex
            /// gets one row index. Each precedent-to-vertex link becomes an EdgeIndices from the
            /// precedent's row to the vertex's row. Its weight is that of the graph edge between
            /// their fused vertices, or 2 when there is none, as for links inside one fused vertex,
            /// since FuseVertices never adds self edges. Returns the width from CalculateVertices.
            /// </summary>
            internal double CalculateEdgeProps() {
                var vertices = this.SelectMany(f => f.Vertices).ToList();
                var edges = new List<EdgeIndices>();
                foreach (var process in this) {
                    foreach (var vertex in process.Vertices) {
                        foreach (var precedant in vertex.Precedents) {
                            var indices = new EdgeIndices() {
                                StartVertex = vertices.IndexOf(precedant),
                                EndVertex = vertices.IndexOf(vertex)
                            };

                            // Linear search over all graph edges for each link; a weight-1 edge
                            // found here later routes the link into the light geometry.
                            var edge = this.Core.Graph.Edges.FirstOrDefault(a => a.Source == precedant.FusedVertex && a.Target == vertex.FusedVertex);
                            if (edge == null) {
                                indices.Weight = 2;
                            }
                            else {
                                indices.Weight = edge.Weight;
                            }

                            edges.Add(indices);
                        }
                    }
                }

                // The VertexXY objects belong to the raw vertices, so the layout below writes its
                // results straight back onto them.
                var vertexXYs = vertices.Select(v => v.VertexXY).ToList();

                return CalculateVertices(vertexXYs, edges);
            }

            /// <summary>
            /// Assigns each edge a lane number X, the column it runs in beside the rows it spans,
            /// then builds the geometry for each row. Shorter edges are placed first, so they take
            /// the inner lanes. Returns the widest lane count times 25.
            /// </summary>
            private double CalculateVertices(List<VertexXY> vertices, List<EdgeIndices> edges) {
                // Sort key is the span (end row minus start row), then the start row. Example:
                // edges 0-1, 1-3 and 0-3 sort by spans 1, 2, 3.
                edges.Sort((a, b) => {
                    var c = (a.EndVertex - a.StartVertex).CompareTo(b.EndVertex - b.StartVertex);
                    if (c == 0) {
                        c = a.StartVertex.CompareTo(b.StartVertex);
                    }
                    return c;
                });

                // Largest lane used by any edge; it stays 0 when there are no edges, which gives
                // zero width.
                var maxEdges = 0;
                foreach (var item in edges) {
                    // The lane search starts at 1 and restarts its scan after each bump until no
                    // row strictly between start and end already uses lane x. Endpoint rows are
                    // not checked. Example with rows 0 to 3: edge 0-1 has no inner rows and takes
                    // lane 1, edge 1-3 finds row 2 free and takes lane 1, and edge 0-3 finds lane
                    // 1 used on row 1 and moves to lane 2. maxEdges becomes 2, so 50 is returned.
                    var x = 1;
                    bool increase = true;
                    while (increase) {
                        increase = false;
                        for (var i = item.StartVertex + 1; i < item.EndVertex; i++) {
                            if (vertices[i].Edges.Any(e => e.X == x)) {
                                increase = true;
                                x++;
                                break;
                            }
                        }
                    }

                    maxEdges = Math.Max(maxEdges, x);

                    // Each row records the piece it draws, all in the same lane: an outgoing stub
                    // on the start row, a full-height crossing on every inner row, and an incoming
                    // stub on the end row.
                    vertices[item.StartVertex].Edges.Add(new EdgeXY(EdgeType.Outgoing, x, item.Weight));
                    for (var i = item.StartVertex + 1; i < item.EndVertex; i++) {
                        vertices[i].Edges.Add(new EdgeXY(EdgeType.Crossing, x, item.Weight));
                    }
                    vertices[item.EndVertex].Edges.Add(new EdgeXY(EdgeType.Incoming, x, item.Weight));
                }

                // Second pass spreads each row's stubs vertically and draws them. Crossings are
                // left out of the spreading because they span the whole row height.
                foreach (var item in vertices) {
                    // Incoming stubs get negative keys and sort first, with higher lanes last
                    // among them; outgoing stubs follow, with higher lanes first. Example with
                    // maxEdges 2 and a row holding incoming lane 1 and outgoing lane 1: the keys
                    // are -2 and 2. The is-var pattern always matches and only names the list.
                    if (item.Edges.Where(e => e.Type != EdgeType.Crossing)
                        .OrderBy(e => e.Type == EdgeType.Incoming ? -(maxEdges - e.X + 1) : (maxEdges - e.X + 1)).ToList() is var edgesToOffset) {
                        // Stubs sit at even fractions of the row height: with n stubs the i-th
                        // gets Y = (i+1)/(n+1), so two stubs sit at 1/3 and 2/3.
                        var nEdges = edgesToOffset.Count;
                        var offsetSize = 1.0 / (nEdges + 1);

                        for (int i = 0; i < nEdges; i++) {
                            edgesToOffset[i].Y = offsetSize * (i + 1);
                        }
                    }

                    // Two geometries are built per row: weight-1 edges go into the light one and
                    // every other weight into the normal one. Horizontal coordinates are in lane
                    // units, with x = 0 at the row's own side, and vertical coordinates are
                    // fractions of the row height.
                    var geometry = new StreamGeometry();
                    var geometryLight = new StreamGeometry();
                    using (var context = geometry.Open())
                    using (var contextLight = geometryLight.Open()) {
                        // Both geometries start with an unstroked point at (0,0) and end with one
                        // at (maxEdges,1), so they carry the same corner points of the lane box
                        // whatever edges they hold.
                        context.BeginFigure(new Point(0, 0), false, false);
                        contextLight.BeginFigure(new Point(0, 0), false, false);

                        foreach (var e in item.Edges) {
                            var ctx = e.Weight == 1 ? contextLight : context;
                            switch (e.Type) {
                                // Incoming: down from the row top to Y, then left to x = 0, with
                                // an arrowhead at 0.75 of the lane pointing toward x = 0.
                                case EdgeType.Incoming:
                                    ctx.BeginFigure(new Point(e.X, e.YTop), false, false);
                                    ctx.LineTo(new Point(e.X, e.YBottom), true, false);
                                    ctx.LineTo(new Point(0, e.YBottom), true, false);

                                    ctx.BeginFigure(new Point(e.X * .75 + .1, e.YBottom - .05), true, false);
                                    ctx.LineTo(new Point(e.X * .75, e.YBottom), true, false);
                                    ctx.LineTo(new Point(e.X * .75 + .1, e.YBottom + .05), true, false);
                                    break;
                                // Outgoing: right from x = 0 to the lane at Y, then down to the
                                // row bottom, with an arrowhead at 0.75 of the lane pointing away
                                // from x = 0.
                                case EdgeType.Outgoing:
                                    ctx.BeginFigure(new Point(0, e.YTop), false, false);
                                    ctx.LineTo(new Point(e.X, e.YTop), true, false);
                                    ctx.LineTo(new Point(e.X, e.YBottom), true, false);

                                    ctx.BeginFigure(new Point(e.X * .75 - .1, e.YTop - .05), true, false);
                                    ctx.LineTo(new Point(e.X * .75, e.YTop), true, false);
                                    ctx.LineTo(new Point(e.X * .75 - .1, e.YTop + .05), true, false);
                                    break;
                                // Crossing: a straight vertical line through the full row height
                                // in its lane.
                                case EdgeType.Crossing:
                                    ctx.BeginFigure(new Point(e.X, e.YTop), false, false);
                                    ctx.LineTo(new Point(e.X, e.YBottom), true, false);
                                    break;
                            }
                        }

                        context.BeginFigure(new Point(maxEdges, 1), false, false);
                        contextLight.BeginFigure(new Point(maxEdges, 1), false, false);
                    }
                    item.EdgeGeometry = geometry;
                    item.EdgeGeometryLight = geometryLight;
                    // Every row gets the same width, 25 units per lane.
                    item.MaxWidth = maxEdges * 25;
                }

                return maxEdges * 25;
            }

            /// <summary>
            /// One drawn piece of an edge on one row. X is the lane and Y the offset set in the
            /// spreading pass; YTop and YBottom turn the piece type into its vertical extent.
            /// </summary>
            internal class EdgeXY {
                public EdgeXY(EdgeType type, double x, double weight) {
                    this.Type = type;
                    this.X = x;
                    this.Weight = weight;
                }

                public double X { get; set; }
                public EdgeType Type { get; set; }
                public double Y { get; set; }
                /// <summary>
                /// Incoming and crossing pieces start at the row top (0); outgoing pieces start at
                /// their offset.
                /// </summary>
                public double YTop {
                    get {
                        if (this.Type == EdgeType.Crossing || this.Type == EdgeType.Incoming) {
                            return 0;
                        }
                        return this.Y;
                    }
                }
                /// <summary>
                /// Crossing and outgoing pieces run to the row bottom (1); incoming pieces end at
                /// their offset.
                /// </summary>
                public double YBottom {
                    get {
                        if (this.Type == EdgeType.Crossing || this.Type == EdgeType.Outgoing) {
                            return 1;
                        }
                        return this.Y;
                    }
                }
                public double Weight { get; set; }
            }

            /// <summary>
            /// Per-row layout result, filled by CalculateVertices and read by the flat view through
            /// the raw vertex's VertexXY.
            /// </summary>
            internal class VertexXY {
                public VertexXY() {
                    this.Edges = new List<EdgeXY>();
                }

                public List<EdgeXY> Edges { get; set; }
                public StreamGeometry EdgeGeometry { get; set; }
                public StreamGeometry EdgeGeometryLight { get; set; }
                public double MaxWidth { get; set; }
            }

            /// <summary>
            /// Row indices into the flattened vertex list for one precedent-to-vertex link, with
            /// the weight of the matching graph edge.
            /// </summary>
            internal class EdgeIndices {
                public int StartVertex { get; set; }
                public int EndVertex { get; set; }
                public double Weight { get; set; }
            }

            internal enum EdgeType {
                Incoming,
                Outgoing,
                Crossing
            }
        }

        /// <summary>
        /// QuickGraph bidirectional graph of fused vertices for one sub-graph; Load shows a null or
        /// empty Name as Main.
        /// </summary>
        internal class Graph : BidirectionalGraph<FusedVertex, Edge> {
            public string Name { get; set; }
        }

        /// <summary>
        /// GraphX logic core for one sub-graph; Name is the label shown in the graph list.
        /// </summary>
        internal class LogicCore : GXLogicCore<FusedVertex, Edge, BidirectionalGraph<FusedVertex, Edge>> {
            public string Name { get; set; }
        }

        /// <summary>
        /// Configures layout for one sub-graph. Graphs with edges use left-to-right
        /// EfficientSugiyama layering, and edgeless graphs use a left-to-right simple tree. Both
        /// use FSA overlap removal, no edge routing, no curving and synchronous computation.
        /// </summary>
        static LogicCore CreateCore(bool hasEdges) {
            var core = new LogicCore();
            if (hasEdges) {
                core.DefaultLayoutAlgorithm = LayoutAlgorithmTypeEnum.EfficientSugiyama;
                var sugiyamaParams = (EfficientSugiyamaLayoutParameters)core.AlgorithmFactory.CreateLayoutParameters(LayoutAlgorithmTypeEnum.EfficientSugiyama);
                sugiyamaParams.Direction = LayoutDirection.LeftToRight;
                sugiyamaParams.VertexDistance = 100;
                sugiyamaParams.LayerDistance = 30;
                sugiyamaParams.EdgeRouting = SugiyamaEdgeRoutings.Traditional;
                core.DefaultLayoutAlgorithmParams = sugiyamaParams;
            }
            else {
                core.DefaultLayoutAlgorithm = LayoutAlgorithmTypeEnum.SimpleTree;
                var treeParams = (SimpleTreeLayoutParameters)core.AlgorithmFactory.CreateLayoutParameters(LayoutAlgorithmTypeEnum.SimpleTree);
                treeParams.VertexGap = 100;
                treeParams.LayerGap = 25;
                treeParams.OptimizeWidthAndHeight = true;
                treeParams.Direction = LayoutDirection.LeftToRight;
                core.DefaultLayoutAlgorithmParams = treeParams;
            }

            core.DefaultOverlapRemovalAlgorithm = OverlapRemovalAlgorithmTypeEnum.FSA;
            var overlapParams = (OverlapRemovalParameters)core.AlgorithmFactory.CreateOverlapRemovalParameters(OverlapRemovalAlgorithmTypeEnum.FSA);
            overlapParams.HorizontalGap = 100;
            overlapParams.VerticalGap = 55;
            core.DefaultOverlapRemovalAlgorithmParams = overlapParams;

            core.DefaultEdgeRoutingAlgorithm = EdgeRoutingAlgorithmTypeEnum.None;
            core.EdgeCurvingEnabled = false;
            core.AsyncAlgorithmCompute = false;

            return core;
        }

        /// <summary>
        /// Reads the native data-flow graph for the active workbook and converts each sub-graph
        /// into a fused Graph. CreateHandler and DestroyHandler bracket the native calls. The
        /// finally block reselects the sheet that was active on entry and calls DestroyHandler even
        /// when an exception is thrown.
        /// </summary>
        private List<Graph> BuildGraph() {
            var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            dynamic sheet = app.ActiveSheet;

            CreateHandler(false);
            try {
                // A zero handle means no graph is available; the method then returns null, which
                // Load treats as no graphs.
                var handle = CalculationHandler._getDataFlowGraph();
                if (handle != IntPtr.Zero) {
                    DataFlowGraph graph = new DataFlowGraph(handle);

                    var subGraphCount = graph._subGraphCount();
                    var graphs = new List<Graph>();
                    // Sub-graphs are processed independently; the vertex indices i and idx are
                    // local to sub-graph n.
                    for (int n = 0; n < subGraphCount; n++) {
                        var vertices = new List<DataFlowContext.Vertex>();
                        var cnt = graph._vertexCount(n);
                        var sheets = app.ActiveWorkbook.Sheets;
                        for (int i = 0; i < cnt; i++) {
                            Area area;
                            int worksheetIdx, deps;
                            // worksheetIdx and area locate the vertex's cells, and deps is its
                            // dependents count, later used to size the dependents buffer.
                            graph._getVertex(n, i, out worksheetIdx, out area, out deps);

                            string funcName;
                            int outputIdx;
                            Area outputArea;
                            // outputIdx is -1 when the function has no separate output area;
                            // otherwise outputIdx and outputArea locate that area.
                            graph._getVertexInfo(n, i, out funcName, out outputIdx, out outputArea);

                            // The native sheet index is used directly as the index into the
                            // workbook's Sheets collection, and Area.ToString supplies the address
                            // text.
                            Range range = (sheets[worksheetIdx] as Worksheet).Range[area.ToString()];
                            Range outRange = null;
                            if (outputIdx != -1) {
                                outRange = (sheets[outputIdx] as Worksheet).Range[outputArea.ToString()];
                            }
                            FunctionContextBase funcContext = null;
                            // A function context is built only for vertices that report a function
                            // name. Plain cells keep null, which later makes them skip input-range
                            // analysis.
                            if (!string.IsNullOrEmpty(funcName)) {
                                funcContext = FunctionContextBase.Create(funcName, range, true);
                            }
                            var vertex = new Vertex(this, range, outRange, deps, funcContext);
                            vertices.Add(vertex);
                        }
                        // Links are built only after all vertices of the sub-graph exist, because
                        // a dependent index may point forward. Vertex i is added as a precedent of
                        // each of its dependents, so links are stored on the receiving side.
                        for (int i = 0; i < cnt; i++) {
                            // The buffer length comes from the deps count reported by _getVertex;
                            // the native call fills it with dependent indices.
                            var indexes = new int[vertices[i].Dependents];
                            graph._getVertexDependents(n, i, indexes);
                            foreach (var idx in indexes) {
                                vertices[idx].Precedents.Add(vertices[i]);
                            }
                        }

                        // Static vertices are added before fusing so that their links take part in
                        // grouping and edge creation.
                        this.CreateStaticVertices(vertices);

                        var subGraph = this.FuseVertices(vertices);
                        subGraph.Name = graph._subGraphFuncName(n);
                        graphs.Add(subGraph);
                    }

                    // Releases the native graph once every sub-graph has been copied into managed
                    // objects.
                    graph._destroy();
                    return graphs;
                }

                return null;
            }
            finally {
                sheet.Select(true);
                DestroyHandler();
            }
        }

        /// <summary>
        /// Groups raw vertices into FusedVertex nodes and builds the graph between them. Two
        /// precedents are fused when both intersect the same input range of one function. Each raw
        /// link is marked light when no input range of the consumer overlaps the precedent. Edges
        /// between fused vertices are deduplicated, and a start node is linked to every node that
        /// has no incoming edge.
        /// </summary>
        private Graph FuseVertices(List<Vertex> vertices) {
            // Precedent-consumer pairs that so far have matched none of the consumer's input
            // ranges.
            var lightEdges = new HashSet<Tuple<Vertex, Vertex>>();

            // Declarations
            var visitedEdges = new HashSet<Tuple<Vertex, Vertex>>();
            var allArrayRanges = new List<Microsoft.Office.Interop.Excel.Range>();
            // Maps each group head to its fused vertex.
            var rangesToVertices = new Dictionary<Vertex, FusedVertex>();
            var result = new Graph();

            foreach (var vertex in vertices) {
                if (vertex.FuncContext != null) {
                    var inputRanges = vertex.FuncContext.GetInputDataRange();
                    allArrayRanges.AddRange(inputRanges);
                    foreach (var inputRange in inputRanges) {
                        // The area is built as first row, last row, first column, last column of
                        // the input range, the same way the Vertex constructors build theirs, so
                        // intersections compare like with like.
                        var item = new Area(inputRange.Row, inputRange.Row + inputRange.Rows.Count - 1, inputRange.Column, inputRange.Column + inputRange.Columns.Count - 1);
                        var intersectingVertices = new List<Vertex>();
                        foreach (var v in vertex.Precedents) {
                            // A precedent is matched by its output area when it has one, otherwise
                            // by its own cells.
                            var range = v.HasOutputArea ? v.OutputRange : v.Range;
                            var area = v.HasOutputArea ? v.OutputArea : v.Area;
                            // A match on one input range overrides any earlier light mark for the
                            // pair and marks it visited, so later non-matching input ranges of the
                            // same consumer cannot make it light again. Example: a precedent
                            // overlapping only the second of two input ranges is first added as
                            // light, then removed.
                            if (range.Worksheet.Name == inputRange.Worksheet.Name && item.Intersects(area)) {
                                intersectingVertices.Add(v);
                                lightEdges.Remove(Tuple.Create(v, vertex));
                                visitedEdges.Add(Tuple.Create(v, vertex));
                            }
                            else if (!visitedEdges.Contains(Tuple.Create(v, vertex))) {
                                lightEdges.Add(Tuple.Create(v, vertex));
                            }
                        }

                        // Every precedent overlapping this input range joins the group of the
                        // first one; with a single match nothing is combined.
                        var c = 0;
                        foreach (var intersecting in intersectingVertices) {
                            if (c > 0) {
                                intersecting.Combine(intersectingVertices[0]);
                            }

                            c++;
                        }
                    }
                }
            }

            // Second pass maps every raw vertex to the fused vertex of its group head, creating
            // one fused vertex per head the first time that head is seen.
            var vertexToFusedVertex = new Dictionary<Vertex, FusedVertex>();
            foreach (var vertex in vertices) {
                var head = vertex.GetGroupHead();
                if (!rangesToVertices.TryGetValue(head, out var fusedVertex)) {
                    fusedVertex = new FusedVertex(this);
                    rangesToVertices.Add(head, fusedVertex);
                }
                vertex.FusedVertex = fusedVertex;
                fusedVertex.Vertices.Add(vertex);
                vertexToFusedVertex.Add(vertex, fusedVertex);
            }

            rangesToVertices.ForEach(kv => result.AddVertex(kv.Value));
            // For each fused vertex, every precedent link of its raw vertices becomes an edge from
            // the precedent's fused vertex. Links inside one group are dropped, and the set keeps
            // one edge per pair of fused vertices.
            foreach (var fusedVertex in result.Vertices) {
                var edgeSet = new HashSet<Tuple<FusedVertex, FusedVertex>>();
                fusedVertex.Vertices.SelectMany(v => v.Precedents)
                    .Select(p => {
                        return Tuple.Create(vertexToFusedVertex[p], fusedVertex);
                    })
                    .Where(t => t.Item1 != t.Item2)
                    .ForEach(t => edgeSet.Add(t));
                edgeSet.ForEach(p => result.AddEdge(new Edge(p.Item1, p.Item2)));
                // The raw vertices inside the fused vertex are then reordered with VertexComparer,
                // which places a precedent before the vertex that uses it.
                fusedVertex.Vertices = new ObservableCollection<Vertex>(TopologicalSorter.ToplogicalSort<Vertex>(fusedVertex.Vertices, new VertexComparer()));
            }
            //Color edges
            foreach (var edge in result.Edges) {
                // An edge gets weight 1 when some pair of raw vertices at the same position in the
                // source and target lists, up to the shorter list, is in lightEdges. Otherwise it
                // keeps the default weight 2.
                var sources = edge.Source.Vertices;
                var targets = edge.Target.Vertices;
                if (Enumerable.Zip(sources, targets, Tuple.Create).Any(e => lightEdges.Contains(e))) {
                    edge.Weight = 1;
                }
            }

            // The start node has no raw vertices, so IsStart is true for it, and it carries the
            // import menu.
            var start = new FusedVertex(this, true);
            result.AddVertex(start);
            var hasZeroProd = false;
            var v1 = 0;
            // Every non-start node without incoming edges gets a weight-1 edge from start; v1
            // counts the non-start nodes.
            foreach (var item in result.Vertices) {
                if (item != start) {
                    if (result.InDegree(item) == 0) {
                        result.AddEdge(new Edge(start, item, 1));
                        hasZeroProd = true;
                    }
                    v1++;
                }
            }
            // Start is removed only when no node needed it and the graph has other nodes. An empty
            // sub-graph keeps start as its only node, and a graph where every node has an incoming
            // edge shows no start.
            if (!hasZeroProd && v1 != 0) {
                result.RemoveVertex(start);
            }

            return result;
        }

        /// <summary>
        /// Adds a plain Vertex for each function input range that no vertex's output (or cells,
        /// when it has no output) on the same sheet overlaps, and links it as a precedent of that
        /// function. New vertices are collected and appended after the loop, since adding to the
        /// list during enumeration would throw. They are not checked against each other, so two
        /// functions reading the same unproduced range get separate static vertices.
        /// </summary>
        private void CreateStaticVertices(List<Vertex> vertices) {
            var staticVertices = new List<Vertex>();
            foreach (var vertex in vertices) {
                if (vertex.FuncContext != null) {
                    var inputRanges = vertex.FuncContext.GetInputDataRange();
                    foreach (var inputRange in inputRanges) {
                        bool isStatic = true;
                        var sheetName = inputRange.Worksheet.Name;
                        var item = new Area(inputRange.Row, inputRange.Row + inputRange.Rows.Count - 1, inputRange.Column, inputRange.Column + inputRange.Columns.Count - 1);
                        foreach (var v in vertices) {
                            var range = v.HasOutputArea ? v.OutputRange : v.Range;
                            var area = v.HasOutputArea ? v.OutputArea : v.Area;
                            if (range.Worksheet.Name == sheetName && item.Intersects(area)) {
                                isStatic = false;
                                break;
                            }
                        }
                        if (isStatic) {
                            var staticVertex = new Vertex(this, inputRange);
                            vertex.Precedents.Add(staticVertex);
                            staticVertices.Add(staticVertex);
                        }
                    }
                }
            }

            vertices.AddRange(staticVertices);
        }

        /// <summary>
        /// Raises the window's cancel notification, then opens the function editor with empty
        /// function and parameter names; the caller selects the target cell first.
        /// </summary>
        private void EditFormula() {
            this.RaiseCanceled();

            FunctionContextBase.Open(string.Empty, String.Empty, true);
        }

        /// <summary>
        /// One block of cells reported by the calculation graph, or one static input range. It
        /// holds the Excel range, addresses, detected function name, precedent links and union-find
        /// group state used for fusing.
        /// </summary>
        public class Vertex : PropertyChangedNotifier {
            private DataFlowContext context;

            /// <summary>
            /// Fused vertex this raw vertex belongs to; set by FuseVertices and read by
            /// CalculateEdgeProps to look up edge weights.
            /// </summary>
            public FusedVertex FusedVertex;

            /// <summary>
            /// Vertices whose results this vertex uses; filled from the native dependents lists and
            /// by CreateStaticVertices.
            /// </summary>
            public List<Vertex> Precedents { get; set; } = new List<Vertex>();

            /// <summary>
            /// Builds a vertex for a calculated block. Function is taken from the top-left cell's
            /// formula as the text before the first '(' once the '=' and leading spaces are
            /// dropped. Example: '= SelectRows.SK(A1:C9, SortBy.SK(1))' gives Function
            /// 'SelectRows.SK'. A cell whose formula does not start with '=' leaves Function and
            /// FunctionInfoText null.
            /// </summary>
            public Vertex(DataFlowContext context, Range range, Range outputRange, int deps, FunctionContextBase funcContext) {
                this.context = context;
                this.Range = range;
                this.Address = CalculationHelper.FullAddress(range, false, false, false);
                this.Area = new Area(range.Row, range.Row + range.Rows.Count - 1, range.Column, range.Column + range.Columns.Count - 1);
                if (outputRange != null) {
                    this.HasOutputArea = true;
                    this.OutputRange = outputRange;
                    this.OutputArea = new Area(outputRange.Row, outputRange.Row + outputRange.Rows.Count - 1, outputRange.Column, outputRange.Column + outputRange.Columns.Count - 1);
                    // A1-style address of the output range, with the other arguments left at
                    // Excel's defaults.
                    this.OutputAddress = outputRange.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1];
                }
                this.Dependents = deps;
                this.FuncContext = funcContext;

                string formula = range.Resize[1, 1].Formula;
                if (formula.StartsWith("=")) {
                    formula = formula.Substring(1).TrimStart();

                    // A formula containing the long-formula marker is replaced by the value of the
                    // workbook name whose Name equals the trimmed formula text; if no name
                    // matches, the formula text is kept.
                    if (formula.Contains("PrilaNex.LongFormula")) {
                        foreach (Name name in range.Application.ActiveWorkbook.Names) {
                            if(name.Name == formula) {
                                formula = name.Value;
                                break;
                            }
                        }
                    }
                
                    // If the formula has no '(' then idx is -1 and Function stays null.
                    var idx = formula.IndexOf('(');
                    // A SelectRows.SK call that directly wraps DataFromDatabase.SK is reported as
                    // a database import, ahead of the first-call rule.
                    var searchStr = "SelectRows.SK(DataFromDatabase.SK(";
                    if (formula.Contains(searchStr)) {
                        this.Function = "DataFromDatabase.SK";
                    }
                    else if (idx >= 0) {
                        this.Function = formula.Substring(0, idx);
                    }

                    // Info text is built after Function is set because it branches on it.
                    this.FunctionInfoText = this.CreateFunctionInfoText(formula);
                }
                this.VertexComment = new Comment(this);
                this.EditCommand = new DelegateCommand(OnEditCommandClicked);
                this.SelectCommand = new DelegateCommand(OnSelectCommandExecuted);
            }

            /// <summary>
            /// Builds a static input vertex with no output area, no function and no dependents
            /// count, so Function, FunctionInfoText and FunctionType stay empty.
            /// </summary>
            public Vertex(DataFlowContext context, Range range) {
                this.context = context;
                this.Range = range;
                this.Address = CalculationHelper.FullAddress(range, false, false, false);
                this.Area = new Area(range.Row, range.Row + range.Rows.Count - 1, range.Column, range.Column + range.Columns.Count - 1);
                this.VertexComment = new Comment(this);
                this.EditCommand = new DelegateCommand(OnEditCommandClicked);
                this.SelectCommand = new DelegateCommand(OnSelectCommandExecuted);
            }

            /// <summary>
            /// Editable, cached comment wrapper; the Comment property below reads Excel on every
            /// access instead.
            /// </summary>
            public Comment VertexComment { get; set; }

            /// <summary>
            /// Live text of the Excel comment on the top-left cell, or null when there is none.
            /// </summary>
            public string Comment { 
                get => this.Range.Resize[1, 1].Comment?.Text(); 
            }

            public string Function { get; private set; }
            public string FunctionInfoText { get; private set; }
            /// <summary>
            /// Maps the detected function to a short label, using extra markers in the formula
            /// where one function covers several operations. Example: SelectRows.SK with both
            /// FilterBy.SK and SortBy.SK gives 'Filter &amp; Sort', and with only Report.SK it
            /// gives 'Select Columns'. When no branch adds text, the function name itself is
            /// returned, which is null when Function is null.
            /// </summary>
            private string CreateFunctionInfoText(string formula) {
                StringBuilder sb = new StringBuilder();
                if (this.Function == "SelectRows.SK") {
                    var hasFilter = formula.Contains("FilterBy.SK");
                    var hasSort = formula.Contains("SortBy.SK");

                    if (hasFilter & hasSort) {
                        sb.AppendAfterLine("Filter & Sort");
                    }else if (hasFilter && !hasSort) {
                        sb.AppendAfterLine("Filter");
                    }else if (hasSort && !hasFilter) {
                        sb.AppendAfterLine("Sort");
                    }

                    if(!hasFilter && !hasSort && formula.Contains("Report.SK")) {
                        sb.AppendAfterLine("Select Columns");
                    }
                    
                }else if (this.Function == "PivotTable.SK") {
                    if(formula.Contains("PivotRowsBy.SK") || formula.Contains("PivotColumnsBy.SK")){
                        sb.AppendAfterLine("Pivot");
                    }else {
                        sb.AppendAfterLine("Aggregate");
                    }

                }  else if (this.Function == "DataFromText.SK") {
                    sb.AppendAfterLine("Import Text File");
                }else if (this.Function == "DataFromExcel.SK") {
                    sb.AppendAfterLine("Import From Excel");
                }else if (this.Function == "DataFromDatabase.SK") {
                    sb.AppendAfterLine("Database Import");
                }
                else if (this.Function == "DataFromXml.SK") {
                    sb.AppendAfterLine("XML Import");
                }
                else if (this.Function == "DataFromJson.SK") {
                    sb.AppendAfterLine("JSON Import");
                }
                else if (this.Function == "DataFromHtml.SK")
                {
                    sb.AppendAfterLine("Import From Html");
                }
                else if (this.Function == "ExportSheets.SK" || this.Function == "ExportToExcel.SK") {
                    sb.AppendAfterLine("Export To Excel");
                }
                else if (this.Function == "ExportRows.SK" || this.Function == "ExportToText.SK") {
                    sb.AppendAfterLine("Export Delimited Text File");
                }
                else if (this.Function == "ExportToWord.SK") {
                    sb.AppendAfterLine("Export To Word");
                }else if (this.Function == "ExportToDatabase.SK") {
                    sb.AppendAfterLine("Export To Database");
                }
                else if (this.Function == "ExportToDBF.SK") {
                    sb.AppendAfterLine("Export To DBF Format");
                }
                else if (this.Function == "DataFromDBF.SK") {
                    sb.AppendAfterLine("Import From DBF Format");
                }
                else if (this.Function == "ExportToXML.SK") {
                    sb.AppendAfterLine("Export To XML");
                }
                else if (this.Function == "StackRows.SK" || this.Function == "StackColumns.SK") {
                    sb.AppendAfterLine("Stack Data");
                }else if (this.Function == "FillDown.SK" || this.Function == "FillDownWhile.SK") {
                    sb.AppendAfterLine("Fill Down");
                }
                else if (this.Function == "FillRight.SK") {
                    sb.AppendAfterLine("Fill Right");
                }
                else if (this.Function == "FillAcross.SK") {
                    sb.AppendAfterLine("Fill Across");
                }
                else if(this.Function == "RemoveDuplicates.SK") {
                    sb.AppendAfterLine("Remove Duplicates");
                }else if (this.Function == "VLookup.SK") {
                    sb.AppendAfterLine("VLookup");
                }else if (this.Function == "VLookup2D.SK") {
                    sb.AppendAfterLine("VLookup2D");
                }else if (this.Function == "CompareRows.SK") {
                    sb.AppendAfterLine("Merge");
                }else if (this.Function == "ReshapeRows.SK" || this.Function == "ReshapeColumns.SK") {
                    sb.AppendAfterLine("Reshape");
                }else if (this.Function == "Combinations.SK") {
                    sb.AppendAfterLine("Generate Scenarios");
                }else if (this.Function == "GetAllFiles.SK") {
                    sb.AppendAfterLine("List All Files");
                }else if(this.Function == "DownloadFiles.SK") {
                    sb.AppendAfterLine("Download Files");
                }

                if(sb.ToString() == "") {
                    return this.Function;
                }
                else {
                    return sb.ToString();
                }
            }

            /// <summary>
            /// Icon for the vertex, chosen from Function and the live formula of its top-left cell.
            /// </summary>
            public string ImageSource {
                get => GetImageSource(this.Function, this.Range.Resize[1, 1].Formula);
            }
            /// <summary>
            /// Shows the new-comment icon when the cell has no comment text and the edit-comment
            /// icon otherwise. It is read live, so OnCommentUpdated must raise its change
            /// notification.
            /// </summary>
            public string CommentImageSource {
                get {
                    var MSO = "pack://application:,,,/PrilaNex.net;component/Images/ImageMSO/";
                    if (string.IsNullOrEmpty(this.Comment)) {
                        return MSO + "ReviewNewComment.ico";
                    }

                    return MSO + "ReviewEditComment.ico";
                }
            }

            /// <summary>
            /// Returns a pack URI for a function's icon. With a formula, SelectRows.SK and
            /// PivotTable.SK are refined by markers inside it; with a null formula, as menu items
            /// pass, additionalParameter picks the variant. Specific names are tested before the
            /// generic DataFrom and Export substring checks, so reordering branches changes icons.
            /// Any unmatched or null Function gets the default icon.
            /// </summary>
            public static string GetImageSource(string Function, string formula, string additionalParameter = null) {
                var iconPath = "pack://application:,,,/PrilaNex.net;component/Images/";
                var iconPathMSO = "pack://application:,,,/PrilaNex.net;component/Images/ImageMSO/";

                // A SelectRows.SK formula with none of the markers falls through every branch to
                // the default icon.
                if (Function == "SelectRows.SK") {
                    if (formula == null) {
                        if (additionalParameter == "FilterBy.SK") {
                            return iconPathMSO + "Filter.ico";
                        }
                        else if (additionalParameter == "SortBy.SK") {
                            return iconPathMSO + "Sort.ico";
                        }
                        return iconPathMSO + "SortFilterMenu.ico";
                    }

                    var hasFilter = formula.Contains("FilterBy.SK");
                    var hasSort = formula.Contains("SortBy.SK");
                    if (hasFilter & hasSort) {
                        return iconPathMSO + "SortFilterMenu.ico";
                    }
                    else if (hasFilter) {
                        return iconPathMSO + "Filter.ico";
                    }
                    else if (hasSort) {
                        return iconPathMSO + "Sort.ico";
                    }
                    else if (formula.Contains("Report.SK")) {
                        return iconPathMSO + "TableColumnSelect.ico";
                    }
                }  else if (Function == "PivotTable.SK") {
                    if (formula == null) {
                        if (additionalParameter == "Pivot") {
                            return iconPathMSO + "PivotTableFormulasMenu.ico";
                        }
                        return iconPathMSO + "AutoSum.ico";
                    }
                    if (formula.Contains("PivotRowsBy.SK") || formula.Contains("PivotColumnsBy.SK")) {
                        return iconPathMSO + "PivotTableFormulasMenu.ico";
                    }
                    else {
                        return iconPathMSO + "AutoSum.ico";
                    }
                }  else if (Function == "FillDown.SK") {
                    return iconPathMSO + "FillDown.ico";
                }
                else if (Function == "RemoveDuplicates.SK") {
                    return iconPathMSO + "RemoveDuplicates.ico";
                }
                else if (Function == "VLookup.SK" || Function == "VLookup2D.SK") {
                    return iconPathMSO + "DatasheetColumnLookup.ico";
                }
                else if (Function == "ReshapeRows.SK" || Function == "ReshapeColumns.SK") {
                    return iconPathMSO + "PageOrientationGallery.ico";
                }else if(Function == "StackRows.SK" || Function == "StackColumns.SK") {
                    return iconPath + "stackNew.png";
                }else if(Function == "Combinations.SK") {
                    return iconPathMSO + "ReplicationOptionsMenu.ico";
                }else if (Function == "RegexSearch.SK" || Function == "RegexSearchAll.SK" || Function == "RegexReplace.SK" || Function == "RegexSplit.SK" || Function == "RegexMatch.SK") {
                    return iconPathMSO + "Spelling.ico";
                }
                else if (Function == "TextToColumns.SK") {
                    return iconPathMSO + "ConvertTextToTable.ico";
                }else if(Function == "DataFromText.SK") {
                    return iconPathMSO + "ImportTextFile.ico";
                }
                else if (Function == "DataFromExcel.SK") {
                    return iconPathMSO + "ImportExcel.ico";
                }
                else if (Function == "DataFromDatabase.SK") {
                    return iconPathMSO + "ImportDbase.ico";
                }
                else if (Function == "DataFromXml.SK") {
                    return iconPathMSO + "ImportXmlFile.ico";
                }
                else if (Function == "DataFromHtml.SK") {
                    return iconPathMSO + "ImportHtmlDocument.ico";
                }
                else if (Function == "DataFromJson.SK" || Function?.Contains("DataFrom") == true) {
                    return iconPathMSO + "ImportParadox.ico";
                }
                else if (Function == "GetAllFiles.SK") {
                    return iconPathMSO + "SearchLibraries.ico";
                }
                else if (Function == "ExportToDatabase.SK") {
                    return iconPathMSO + "ExportDBase.ico";
                }
                else if (Function == "ExportRows.SK" || Function == "ExportToText.SK") {
                    return iconPathMSO + "ExportTextFile.ico";
                }
                else if (Function == "ExportSheets.SK" || Function == "ExportToExcel.SK") {
                    return iconPathMSO + "ExportExcel.ico";
                }
                else if (Function == "ExportToWord.SK") {
                    return iconPathMSO + "ExportWord.ico";
                }
                else if (Function?.Contains("Export") == true) {
                    return iconPathMSO + "ExportParadox.ico";
                }
                else if (Function == "SendEmail.SK") {
                    return iconPathMSO + "MailMerge.ico";
                }else if(Function == "FormatBorders.SK") {
                    return iconPathMSO + "BordersGallery.ico";
                }else if(Function == "FormatCellContents.SK") {
                    return iconPathMSO + "CellStylesGallery.ico";
                }else if(Function == "FormatAsTable.SK") {
                    return iconPathMSO + "FormatAsTableGallery.ico";
                }
                else if (Function == "CompareRows.SK") {
                    return iconPathMSO + "CompareAndCombine.ico";
                }

                return iconPath + "Icon.ico";
            }

            /// <summary>
            /// Category used for display. Checks run in order: names without '.SK' are custom
            /// functions, then DataFrom, Export, Fill and file listing, and anything else is a data
            /// operation. An empty or null Function, as on static vertices, gives an empty string.
            /// </summary>
            public string FunctionType {
                get {
                    if (string.IsNullOrEmpty(this.Function)) {
                        return string.Empty;
                    }
                    if (!this.Function.Contains(".SK")) {
                        return "CustomFunction";
                    }
                    if (this.Function.Contains("DataFrom")) {
                        return "ImportData";
                    }
                    if (this.Function.Contains("Export")) {
                        return "ExportData";
                    }
                    if (this.Function.Contains("Fill")) {
                        return "Fill";
                    }
                    if (this.Function.Equals("GetAllFiles.SK") || this.Function.Equals("DownloadFiles.SK")) {
                        return "FileListing";
                    }
                    return "DataOperation";
                }
            }

            public Range Range { get; private set; }
            public Area Area { get; set; }
            public string Address { get; set; }

            public bool HasOutputArea { get; set; }
            public Range OutputRange { get; private set; }
            public Area OutputArea { get; private set; }
            public string OutputAddress { get; private set; }

            public int Dependents { get; private set; }
            public FunctionContextBase FuncContext { get; set; }

            /// <summary>
            /// Key-value description lines. For a custom function, the active workbook's local
            /// function list is searched by name and only its description is returned, possibly as
            /// an empty list. If no name matches, or for other types, the function context supplies
            /// the description, or an empty list when there is no context.
            /// </summary>
            public List<KeyValuePair<string, string>> Info {
                get {
                    if (this.FunctionType == "CustomFunction") {
                        var activeWb = ((Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application).ActiveWorkbook;
                        var functionCount = DefFuncManager._getLocalFunctionCount(activeWb.FullName, out var cookie);
                        // The count call sizes the pointer buffer that the second call fills with
                        // one info handle per function.
                        var info = new IntPtr[functionCount];
                        DefFuncManager._getLocalFunctions(activeWb.FullName, info);
                        foreach (var item in info) {
                            var funcInfo = new DefFuncInfo(item);
                            funcInfo.Initialize(null);

                            if (funcInfo.Name == this.Function) {
                                var list = new List<KeyValuePair<string, string>>();
                                if (funcInfo.Description != null) {
                                    list.Add(new KeyValuePair<string, string>("Description", funcInfo.Description));
                                }
                                return list;
                            }
                        }
                    }
                    if (this.FuncContext == null) {
                        return new List<KeyValuePair<string, string>>();
                    }
                    return this.FuncContext.BuildDescription();
                }
            }

            public DelegateCommand EditCommand { get; private set; }
            /// <summary>
            /// Selects only the top-left cell before editing so the editor opens on the formula's
            /// cell.
            /// </summary>
            private void OnEditCommandClicked(DelegateCommand command) {
                SelectRange(this.Range.Resize[1, 1]);
                this.context.EditFormula();
            }

            public DelegateCommand SelectCommand { get; private set; }
            /// <summary>
            /// Selects the whole reported block, not just its first cell.
            /// </summary>
            private void OnSelectCommandExecuted(DelegateCommand cmd) {
                SelectRange(this.Range);
            }

            public override string ToString() {
                return Address;
            }

            /// <summary>
            /// Activates the range's sheet first when another sheet is active, because Excel's
            /// Range.Select fails on a sheet that is not active.
            /// </summary>
            internal static void SelectRange(Range range) {
                dynamic app = range.Application;
                if (range.Worksheet.Name != app.ActiveSheet.Name) {
                    range.Worksheet.Select();
                }
                range.Select();
            }

            /// <summary>
            /// Lane layout result for this vertex's row in the flat view, created once per vertex.
            /// </summary>
            public SortedProcess.VertexXY VertexXY { get; } = new SortedProcess.VertexXY();

            /// <summary>
            /// Union-find state for fusing: GroupParent links toward the group head, and GroupCount
            /// is the group size, meaningful only on heads. A new vertex is its own one-member
            /// group.
            /// </summary>
            public Vertex GroupParent = null;
            public int GroupCount = 1;

            /// <summary>
            /// Follows parent links to the head recursively. A vertex whose parent is itself also
            /// counts as a head; Combine produces that when both sides already share a head.
            /// </summary>
            public Vertex GetGroupHead() {
                if (this.GroupParent == null || this.GroupParent == this) {
                    return this;
                }

                return this.GroupParent.GetGroupHead();
            }

            /// <summary>
            /// Merges two groups by size: the head of the smaller group is attached to the head of
            /// the larger and the sizes are added, and on a tie this vertex's head wins. Both
            /// vertices then point straight at the head to shorten later lookups. Example:
            /// A.Combine(B) on singletons makes A the head with count 2; C.Combine(A) then swaps,
            /// so A stays head with count 3.
            /// </summary>
            public void Combine(Vertex other) {
                var myHead = this.GetGroupHead();
                var otherHead = other.GetGroupHead();
                if (myHead.GroupCount < otherHead.GroupCount) {
                    var temp = myHead;
                    myHead = otherHead;
                    otherHead = temp;
                }

                otherHead.GroupParent = myHead;
                myHead.GroupCount += otherHead.GroupCount;

                other.GroupParent = myHead;
                this.GroupParent = myHead;
            }

            /// <summary>
            /// Called by Comment after writing to Excel so that bindings re-read the live comment
            /// text and icon.
            /// </summary>
            internal void OnCommentUpdated() {
                this.RaisePropertyChanged(nameof(this.Comment));
                this.RaisePropertyChanged(nameof(this.CommentImageSource));
            }
        }

        /// <summary>
        /// Node of the fused graph: the raw vertices grouped together, plus the context menu of
        /// operations that can be inserted after it. A node with no raw vertices is the start node.
        /// </summary>
        internal class FusedVertex : VertexBase, INotifyPropertyChanged {
            public DataFlowContext Context;
            public ObservableCollection<Vertex> Vertices { get; set; } = new ObservableCollection<Vertex>();
            public ObservableCollection<VertexMenuItem> MenuItems { get; set; } = new ObservableCollection<VertexMenuItem>();
            /// <summary>
            /// isStart only selects the menu: import operations for the start node, data operations
            /// for the others. IsStart itself depends on Vertices, not on this flag.
            /// </summary>
            public FusedVertex(DataFlowContext context, bool isStart = false) {
                this.Context = context;

                if (isStart) {
                    this.MenuItems.Add(new VertexMenuItem("Import Text File", "DataFromText.SK", null, this));
                    this.MenuItems.Add(new VertexMenuItem("Import Excel File", "DataFromExcel.SK", null, this));
                    this.MenuItems.Add(new VertexMenuItem("Database Import", "DataFromDatabase.SK", null, this));
                }
                else {
                    this.MenuItems.Add(new VertexMenuItem("Filter", "SelectRows.SK", "FilterBy.SK", this));
                    this.MenuItems.Add(new VertexMenuItem("Sort", "SelectRows.SK", "SortBy.SK", this));
                    this.MenuItems.Add(new VertexMenuItem("Pivot Table", "PivotTable.SK", "Pivot", this));
                    this.MenuItems.Add(new VertexMenuItem("Aggregate", "PivotTable.SK", "Aggregate", this));
                    this.MenuItems.Add(new VertexMenuItem("Reshape", "ReshapeRows.SK", null, this));
                    this.MenuItems.Add(new VertexMenuItem("Stack", "StackRows.SK", null, this));
                    this.MenuItems.Add(new VertexMenuItem("Lookup", "VLookup.SK", null, this));
                    this.MenuItems.Add(new VertexMenuItem("Merge", "CompareRows.SK", null, this));
                    this.MenuItems.Add(new VertexMenuItem("Export Text File", "ExportToText.SK", null, this));
                    this.MenuItems.Add(new VertexMenuItem("Export To Excel", "ExportToExcel.SK", null, this));
                }
            }

            public bool IsStart => this.Vertices.Count == 0;

            /// <summary>
            /// Category of the first raw vertex, or null for the start node.
            /// </summary>
            public string FunctionType => this.Vertices.ElementAtOrDefault(0)?.FunctionType;

            /// <summary>
            /// The interface is implemented with empty accessors only, so subscriptions are
            /// discarded and no change is ever raised.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

            /// <summary>
            /// Smallest rectangle covering every raw vertex, using each one's output range when
            /// present and its cells otherwise; Excel's Worksheet.Range(a, b) spans both corners.
            /// Null when there are no raw vertices, as for the start node.
            /// </summary>
            public Range BoundingBox {
                get {
                    Range accRange = null;
                    var numItem = 0;
                    foreach (var item in this.Vertices) {
                        if (numItem++ == 0) {
                            accRange = item.OutputRange ?? item.Range;
                        }
                        else {
                            accRange = item.Range.Worksheet.Range[accRange, item.OutputRange ?? item.Range];
                        }
                    }
                    return accRange;
                }
            }

            /// <summary>
            /// Lane width shared by every row of the core, set by BuildTopologicalOder.
            /// </summary>
            public double MaxEdgeWidth { get; set; }

            /// <summary>
            /// Addresses of the raw vertices joined by commas; the start node prints as
            /// &lt;Start&gt;.
            /// </summary>
            public override string ToString() {
                if (!this.IsStart) {
                    return string.Join(",", Vertices.Select(v => v.ToString()));
                }
                else {
                    return "<Start>";
                }
            }
        }



        /// <summary>
        /// Cached, writable view of the Excel comment on a vertex's top-left cell. The cell and
        /// text are read lazily on first use. A missing comment caches null, so it is read again on
        /// every get until a comment exists.
        /// </summary>
        internal class Comment {
            private Vertex vertex;
            private Range range;
            private string _Value;

            public Comment(Vertex vertex) {
                this.vertex = vertex;
            }

            private Range getHeadCell() {
                if(this.range == null) {
                    this.range = this.vertex.Range.Resize[1, 1];
                }
                return range;
            }

            public string Value { 
                get { 
                    if(this._Value == null) {
                        this._Value = this.getHeadCell().Comment?.Text();
                    }
                    return this._Value;
                } 
                // Writes through to Excel, editing an existing comment or adding a new one, then
                // notifies the vertex so its live Comment and icon update.
                set {
                    this._Value = value;
                    if(this.getHeadCell().Comment != null) {
                        this.getHeadCell().Comment.Text(value);
                    }
                    else {
                        this.getHeadCell().AddComment(value);
                    }
                    this.vertex.OnCommentUpdated();
                }
            }
        }

        /// <summary>
        /// Entry in a fused vertex's context menu that opens the function editor for an operation,
        /// after selecting the target range or cell.
        /// </summary>
        internal class VertexMenuItem {
            public VertexMenuItem(string name, string funcName, string additionalInfo, FusedVertex fusedVertex) {
                this.Name = name;
                // The formula is passed as null so the icon is picked by the function name and
                // additionalInfo alone.
                this.IconSrc = Vertex.GetImageSource(funcName, null, additionalInfo);
                this.FusedVertex = fusedVertex;
                this.FuncName = funcName;
                this.AdditionalInfo = additionalInfo;
                this.AcceptCommand = new DelegateCommand(OnAcceptCommandExecuted);
            }

            public object Name { get; private set; }
            public string IconSrc { get; private set; }
            public FusedVertex FusedVertex { get; private set; }
            public string FuncName { get; private set; }
            public string AdditionalInfo { get; private set; }

            public DelegateCommand AcceptCommand { get; private set; }

            /// <summary>
            /// For the start node, picks a free place for new data. That is the active cell if it
            /// is blank; otherwise the first free column right of the used range, on its top row;
            /// or, when no column is left, the row below the used range in its first column.
            /// Example: used range B2:D10 gives 2 + 3 = 5, so E2 is chosen. For other nodes the
            /// bounding box is selected, grown one row upward when its first cell seems to have
            /// headers.
            /// </summary>
            private void OnAcceptCommandExecuted(DelegateCommand command) {
                if (this.FusedVertex.IsStart) {
                    dynamic app = ExcelDna.Integration.ExcelDnaUtil.Application;
                    Range cell = app.ActiveCell;
                    if (cell.Value2 != null) {
                        Range used = cell.Worksheet.UsedRange;
                        if (used.Column + used.Columns.Count < cell.Worksheet.Columns.Count) {
                            cell = used.Cells[1, used.Columns.Count + 1];
                        }
                        else {
                            cell = used.Cells[used.Rows.Count + 1, 1];
                        }

                    }
                    cell.Worksheet.Select();
                    cell.Select();
                }
                else {
                    var range = this.FusedVertex.BoundingBox;
                    range.Worksheet.Select(true);
                    if (RefEdit.GuessIfCellFormulaHasHeaders(range[1, 1] as Range)) {
                        // Offset moves the box up one row and Resize adds one row, so the result
                        // covers the header row plus all original rows.
                        range = range.Offset[-1].Resize[range.Rows.Count + 1];
                    }
                    range.Select();
                }
                // Raises the window's cancel notification before opening the editor with the
                // menu's function name and extra parameter.
                this.FusedVertex.Context.RaiseCanceled();
                FunctionContextBase.Open(this.FuncName, this.AdditionalInfo, true);
            }
        }

        /// <summary>
        /// Edge between fused vertices. Weight 2 is a normal data link, and weight 1 is a light
        /// link drawn with the light geometry in the flat view.
        /// </summary>
        internal class Edge : EdgeBase<FusedVertex>, INotifyPropertyChanged {
            public Edge(FusedVertex source, FusedVertex target, double weight = 2) : base(source, target, weight) {
            }

            /// <summary>
            /// The parameterless constructor creates an unattached edge with weight 1.
            /// </summary>
            public Edge() : base(null, null, 1) {
            }

            public string Text { get; set; }

            /// <summary>
            /// As in FusedVertex, change subscriptions are discarded.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

            /// <summary>
            /// Returns Text, which is null unless a caller assigns it.
            /// </summary>
            public override string ToString() {
                return this.Text;
            }
        }
    }
}
