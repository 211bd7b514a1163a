using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    /// <summary>
    /// A cell the relations view has shown as its current cell. The history lists them in the order
    /// they were visited; an item that is itself a precedent or dependent of the cell now current
    /// is joined to that cell's vertex by a connector.
    /// </summary>
    internal class HistoryItem : PropertyChangedNotifier
    {
        public HistoryItem(string sheetName, string range, Area area)
        {
            SheetName = sheetName;
            Range = range;
            Area = new Area(area.StartRow, area.EndRow, area.StartCol, area.EndCol);
        }

        public string SheetName { get; private set; }
        public string Range { get; private set; }
        public Area Area { get; private set; }

        /// <summary>The first item of the history (its connector starts at the row's top).</summary>
        public bool IsFirst { get; internal set; }

        private GraphVertexType? _Relation;
        /// <summary>What the item is to the current cell: precedent, dependent, the cell itself or nothing (null).</summary>
        public GraphVertexType? Relation
        {
            get { return _Relation; }
            internal set
            {
                _Relation = value;
                RaisePropertyChanged("Relation");
                RaisePropertyChanged("IsPrecedent");
                RaisePropertyChanged("IsDependent");
            }
        }

        public bool IsPrecedent { get { return Relation == GraphVertexType.Precedent; } }
        public bool IsDependent { get { return Relation == GraphVertexType.Dependent; } }

        public bool IsAt(string sheetName, Area area)
        {
            return string.Equals(SheetName, sheetName, StringComparison.OrdinalIgnoreCase)
                && Area.StartRow == area.StartRow && Area.StartCol == area.StartCol
                && Area.EndRow == area.EndRow && Area.EndCol == area.EndCol;
        }

        public override string ToString()
        {
            return SheetName + "!" + Range;
        }
    }

    /// <summary>
    /// View model of the relations view (RelationsControl): the engine's sub-graph around the
    /// current cell (its precedents, the cell and its dependents, CalculationHandler._getSubGraph)
    /// as vertices, and the history of the cells made current.
    /// </summary>
    internal class RelationsContext : PropertyChangedNotifier
    {
        internal RelationsControl control;

        private readonly ObservableCollection<HistoryItem> historyItems = new ObservableCollection<HistoryItem>();

        public RelationsContext()
        {
            History = new ListCollectionView(historyItems);
        }

        /// <summary>The visited cells; CurrentItem is the one now current.</summary>
        public ICollectionView History { get; private set; }

        public ObservableCollection<SubGraphVertex> Vertices { get; } = new ObservableCollection<SubGraphVertex>();

        /// <summary>Each history item that is a vertex of the current graph, with that vertex.</summary>
        internal List<Tuple<HistoryItem, SubGraphVertex>> historyPairs = new List<Tuple<HistoryItem, SubGraphVertex>>();

        private static readonly Brush NormalForeground = Brushes.Black;
        private static readonly Brush FlashForeground = Brushes.Red;
        private SubGraphVertex flashVertex;

        /// <summary>
        /// Makes a cell current and loads its sub-graph: the vertex's cell, the history item's, or
        /// (both null) the top-left cell of Excel's selection. A vertex or the selection adds a
        /// history item after the current one (items after it are dropped); a history item is
        /// only moved to.
        /// </summary>
        public void Load(SubGraphVertex vertex, HistoryItem historyItem)
        {
            string sheetName;
            Area area;
            string rangeText;
            if (historyItem != null)
            {
                sheetName = historyItem.SheetName;
                area = historyItem.Area;
                rangeText = historyItem.Range;
            }
            else if (vertex != null)
            {
                sheetName = vertex.SheetName;
                // The whole block is remembered; the engine's graph is of its top-left cell.
                area = vertex.Area;
                rangeText = vertex.Range;
            }
            else
            {
                var application = (Excel.Application)ExcelDnaUtil.Application;
                var cell = (Excel.Range)((Excel.Range)application.Selection).Cells[1, 1];
                sheetName = cell.Worksheet.Name;
                area = new Area(cell.Row - 1, cell.Row - 1, cell.Column - 1, cell.Column - 1);
                rangeText = AddressOf(area);
            }

            if (historyItem == null)
            {
                historyItem = new HistoryItem(sheetName, rangeText, area);
                int current = History.CurrentPosition;
                while (historyItems.Count > current + 1 && current >= 0)
                    historyItems.RemoveAt(historyItems.Count - 1);
                historyItems.Add(historyItem);
            }
            for (int i = 0; i < historyItems.Count; i++)
                historyItems[i].IsFirst = i == 0;
            History.MoveCurrentTo(historyItem);

            LoadVertices(sheetName, area);

            historyPairs = new List<Tuple<HistoryItem, SubGraphVertex>>();
            foreach (HistoryItem item in historyItems)
            {
                SubGraphVertex match = Vertices.FirstOrDefault(v => item.IsAt(v.SheetName, v.Area));
                item.Relation = match?.Type;
                if (match != null && item != historyItem)
                    historyPairs.Add(Tuple.Create(item, match));
            }
            RaisePropertyChanged("Vertices");
        }

        /// <summary>
        /// Fills Vertices from the engine's sub-graph of the cell. The graph always holds the cell
        /// itself; if the engine gives none (a cell without formula) the cell alone is shown.
        /// </summary>
        private void LoadVertices(string sheetName, Area area)
        {
            Vertices.Clear();
            IntPtr ptr = CalculationHandler._getSubGraph(sheetName, area.StartRow, area.StartCol);
            if (ptr != IntPtr.Zero)
            {
                var graph = new SubGraph(ptr);
                try
                {
                    int count = graph._vertexCount();
                    for (int i = 0; i < count; i++)
                    {
                        graph._getVertex(i, out int sheetIndex, out Area vertexArea, out int vertexCode, out GraphEdgeType edgeType);
                        string vertexSheet = WindowContext.Handler?._getSheetName(sheetIndex) ?? sheetName;
                        var vertex = new SubGraphVertex(vertexSheet, vertexArea, AddressOf(vertexArea), edgeType, new List<FormulaSubText>());
                        vertex.ApplyPosition((GraphVertexPosition)(vertexCode & 0x3));
                        vertex.Type = (GraphVertexType)(vertexCode & 0xC);
                        vertex.OutputSubType = (GraphVertexOutputSubType)(vertexCode & 0x30);
                        vertex.GeneratorSubType = (GraphVertexGeneratorSubType)(vertexCode & 0x1C0);
                        Vertices.Add(vertex);
                    }
                }
                finally
                {
                    graph._destroy();
                }
            }
            if (!Vertices.Any(v => v.Type == GraphVertexType.CurrentCell))
            {
                var cell = new SubGraphVertex(sheetName, area, AddressOf(area), GraphEdgeType.None, new List<FormulaSubText>());
                cell.ApplyPosition(GraphVertexPosition.Only);
                cell.Type = GraphVertexType.CurrentCell;
                Vertices.Add(cell);
            }
        }

        /// <summary>
        /// Marks the vertex selected in the view: its text and connector turn red and its range
        /// flashes in the sheet (the view redraws its connectors with the vertex's
        /// Foreground); null stops the flash.
        /// </summary>
        public void UpdateFlashVertex(SubGraphVertex vertex)
        {
            if (flashVertex != null)
            {
                flashVertex.Foreground = NormalForeground;
            }
            OverlayLayer.Current?.StopFlash();
            flashVertex = vertex;
            if (vertex != null)
            {
                vertex.Foreground = FlashForeground;
                OverlayLayer.Current?.FlashRange(vertex.SheetName, vertex.Area, 0);
            }
        }

        /// <summary>A1 text of a 0-based area (one cell or a block).</summary>
        internal static string AddressOf(Area area)
        {
            string start = ColumnName(area.StartCol) + (area.StartRow + 1);
            if (area.EndRow == area.StartRow && area.EndCol == area.StartCol)
                return start;
            return start + ":" + ColumnName(area.EndCol) + (area.EndRow + 1);
        }

        private static string ColumnName(int col)
        {
            string name = "";
            for (int n = col + 1; n > 0; n = (n - 1) / 26)
                name = (char)('A' + (n - 1) % 26) + name;
            return name;
        }
    }
}
