/*
 * Hosts a WPF panel that shows an Excel cell's relation graph (graphBox) beside a navigation
 * history (historyBox) and draws connectors between them on a canvas. State lives in a
 * RelationsContext that is created in the constructor and refilled by Load, both on first load and
 * from ChangeCurrentCell. After each load, MeasureWidths sizes the name and address columns from
 * the longest strings, and the graph is scrolled to center its root vertex. Connector geometry is
 * recomputed on every scroll or resize, because it is built from the current on-screen positions
 * of the list item containers. Selecting a vertex moves Excel's view to that vertex's range.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.ComponentModel;
using PrilaNex.net.Utils;
using Application = Microsoft.Office.Interop.Excel.Application;
using Range = Microsoft.Office.Interop.Excel.Range;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;

namespace PrilaNex.net
{
    /// <summary>
    /// List box whose item containers are SubGraphItem instances rather than ListBoxItem.
    /// </summary>
    internal class SubGraphView : ListBox
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new SubGraphItem();
        }
    }

    /// <summary>
    /// Interaction logic for RelationsWindow.xaml
    /// </summary>
    internal partial class RelationsControl : UserControl
    {
        private RelationsContext context;
        private Microsoft.Office.Interop.Excel.Workbook workbook;

        public RelationsControl()
        {
            InitializeComponent();

            // In the designer there is no Excel instance, so context, workbook and handlers stay
            // unset.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            DataContext = context = new RelationsContext();
            workbook = ((Application)ExcelDnaUtil.Application).ActiveWorkbook;
            // Gives the context a back-reference to this control.
            context.control = this;
            Loaded += OnLoaded;
        }

        #region Обработка событий

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Null vertex and history item mean an initial load, whatever RelationsContext.Load
            // builds for that case.
            context.Load(null, null);
            MeasureWidths();
            // ScrollChanged bubbles up from the inner ScrollViewers of both lists, so one handler
            // covers scrolling either one.
            AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
            SizeChanged += OnSizeChanged;
            ScrollIntoCenter();
            // Run last so that measuring and scrolling have already taken place.
            UpdateConnectors();
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateConnectors();
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            UpdateConnectors();
        }

        /// <summary>
        /// Lays out the connectors in grid coordinates. The currentConnector path runs from the
        /// current history item to the current cell. Canvas child 0 is left alone; child i+1 is a
        /// line for history pair i. First throws if no vertex has type CurrentCell. A container is
        /// null when its item is not realized, and the matching connector then keeps its previous
        /// coordinates.
        /// </summary>
        private void UpdateConnectors()
        {
            HistoryItem historyItem = context.History.CurrentItem as HistoryItem;
            FrameworkElement historyItemControl = historyBox.ItemContainerGenerator.ContainerFromItem(historyItem) as FrameworkElement;
            SubGraphVertex currentCell = context.Vertices.First(v => v.Type == GraphVertexType.CurrentCell);
            FrameworkElement currentCellControl = graphBox.ItemContainerGenerator.ContainerFromItem(currentCell) as FrameworkElement;

            if (historyItemControl != null && currentCellControl != null)
            {
                // The path starts at the item's right edge: at its top if it is the first item,
                // otherwise 10 units above, so it meets the previous line.
                Point anchorControlPoint1 = historyItemControl.TranslatePoint(new Point(historyItemControl.ActualWidth, historyItem.IsFirst ? 0 : -10), grid);
                Point anchorControlPoint2 = historyItemControl.TranslatePoint(new Point(historyItemControl.ActualWidth, historyItemControl.ActualHeight), grid);

                // The path enters the current cell 30 units in from its left edge, at the bottom,
                // then climbs to its top.
                Point enterCurrentCellPoint = currentCellControl.TranslatePoint(new Point(30, currentCellControl.ActualHeight), grid);
                Point exitCurrentCellPoint = currentCellControl.TranslatePoint(new Point(30, 0), grid);

                currentConnector.StartPoint = anchorControlPoint1;
                PolyLineSegment currentCellConnectorSegment = currentConnector.Segments[0] as PolyLineSegment;

                // The three polyline points are created on the first pass and updated in place
                // afterwards.
                if (currentCellConnectorSegment.Points.Count == 0)
                {
                    currentCellConnectorSegment.Points.Add(anchorControlPoint2);
                    currentCellConnectorSegment.Points.Add(enterCurrentCellPoint);
                    currentCellConnectorSegment.Points.Add(exitCurrentCellPoint);
                }
                else
                {
                    currentCellConnectorSegment.Points[0] = anchorControlPoint2;
                    currentCellConnectorSegment.Points[1] = enterCurrentCellPoint;
                    currentCellConnectorSegment.Points[2] = exitCurrentCellPoint;
                }
            }

            int numberOfConnectors = context.historyPairs.Count();

            // Keeps the canvas at exactly numberOfConnectors + 1 children. Example: 3 pairs and 6
            // children removes 2 starting at index 4, leaving 4. Example: 3 pairs and 1 child adds
            // 3 lines.
            if (canvas.Children.Count > numberOfConnectors + 1)
                canvas.Children.RemoveRange(numberOfConnectors + 1, canvas.Children.Count - numberOfConnectors - 1);
            else
            {
                var missingConnectors = numberOfConnectors - canvas.Children.Count + 1;
                for (int i = 0; i < missingConnectors; ++i)
                    canvas.Children.Add(new Line());
            }
            

            for (int i = 0; i < numberOfConnectors; ++i)
            {
                historyItem = context.historyPairs[i].Item1;
                historyItemControl = historyBox.ItemContainerGenerator.ContainerFromItem(historyItem) as FrameworkElement;
                SubGraphVertex textCell = context.historyPairs[i].Item2;
                FrameworkElement textCellControl = graphBox.ItemContainerGenerator.ContainerFromItem(textCell) as FrameworkElement;

                // Vertical shift of the line start from the item's middle. A precedent gets -5+3 =
                // -2 if first, otherwise -10+3 = -7. A dependent gets -3. Any other item gets 0.
                double offset = 0;
                if (historyItem.IsPrecedent) offset = (historyItem.IsFirst ? -5 : -10) + 1 + 2;
                else if (historyItem.IsDependent) offset = -3;

                if (textCellControl != null && historyItemControl != null)
                {
                    // The line ends at the template element named "panel", not at the container
                    // edge. First throws if the template has no such panel.
                    Panel textCellControl2 = textCellControl.Descendants<Panel>().First(r => r.Name == "panel");

                    Point itemEndPoint1 = historyItemControl.TranslatePoint(new Point(historyItemControl.ActualWidth, offset + historyItemControl.ActualHeight / 2), grid);
                    Point textCellStartPoint = textCellControl2.TranslatePoint(new Point(0, textCellControl2.ActualHeight / 2), grid);

                    Line connector = canvas.Children[i + 1] as Line;
                    // The one-unit insets keep the line ends off both element borders.
                    connector.X1 = itemEndPoint1.X + 1;
                    connector.Y1 = itemEndPoint1.Y;
                    connector.X2 = textCellStartPoint.X - 1;
                    connector.Y2 = textCellStartPoint.Y;
                    // Each line takes its vertex's foreground brush, so its colour matches the
                    // cell text.
                    connector.Stroke = textCell.Foreground;
                    connector.StrokeThickness = 2;
                    connector.StrokeStartLineCap = PenLineCap.Triangle;
                    connector.StrokeEndLineCap = PenLineCap.Triangle;
                }
            }          
        }
        
        /// <summary>
        /// Picks the sheet name and range address with the most characters, then measures their
        /// rendered width in this control's font at normal weight. The longest string by length is
        /// not always the widest in pixels. With no vertices, both widths come from empty strings.
        /// </summary>
        private void MeasureWidths()
        {
            string sheetName = "";
            string range = "";

            foreach (var vertex in context.Vertices)
            {
                if (vertex.SheetName.Length > sheetName.Length)
                {
                    sheetName = vertex.SheetName;
                }

                if (vertex.Range.Length > range.Length)
                {
                    range = vertex.Range;
                }
            }

            var typeface = new Typeface(this.FontFamily,
                                        this.FontStyle,
                                        FontWeights.Normal,
                                        FontStretches.Normal);

            var formattedText = new FormattedText(sheetName,
                                          System.Threading.Thread.CurrentThread.CurrentUICulture,
                                          FlowDirection.LeftToRight,
                                          typeface,
                                          this.FontSize,
                                          this.Foreground);

            // WidthIncludingTrailingWhitespace counts any trailing spaces, which the plain Width
            // would leave out.
            this.SheetNameWidth = formattedText.WidthIncludingTrailingWhitespace;

            formattedText = new FormattedText(range,
                                          System.Threading.Thread.CurrentThread.CurrentUICulture,
                                          FlowDirection.LeftToRight,
                                          typeface,
                                          this.FontSize,
                                          this.Foreground);

            this.RangeWidth = formattedText.WidthIncludingTrailingWhitespace;
        }

        #endregion
        #region Свойства

        /// <summary>
        /// Measured widths stored as dependency properties so that bindings update when
        /// MeasureWidths runs.
        /// </summary>
        public static readonly DependencyProperty SheetNameWidthProperty =
            DependencyProperty.Register("SheetNameWidth",
                                        typeof(double),
                                        typeof(RelationsControl),
                                        new FrameworkPropertyMetadata());

        public double SheetNameWidth
        {
            get { return (double)GetValue(SheetNameWidthProperty); }
            set { SetValue(SheetNameWidthProperty, value); }
        }

        public static readonly DependencyProperty RangeWidthProperty =
            DependencyProperty.Register("RangeWidth",
                                        typeof(double),
                                        typeof(RelationsControl),
                                        new FrameworkPropertyMetadata());

        public double RangeWidth
        {
            get { return (double)GetValue(RangeWidthProperty); }
            set { SetValue(RangeWidthProperty, value); }
        }

        public static readonly object Identifier = new object();

        #endregion

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a newly selected item is acted on. A change that only removes a selection does
            // nothing.
            if (e.AddedItems.Count > 0)
            {
                var vertex = (SubGraphVertex) e.AddedItems[0];
                context.UpdateFlashVertex(vertex);

                // Resolves the vertex in the workbook captured at construction, by sheet name and
                // address.
                Range range = workbook.Sheets[vertex.SheetName].Range[vertex.Range] as Range;
                Worksheet worksheet = (Worksheet) range.Parent;

                // Switches sheets only when needed, because ScrollIntoView acts on the sheet being
                // shown.
                if (workbook.ActiveSheet.Name != worksheet.Name)
                    worksheet.Select();

                DisplayHelper.ScrollIntoView(range, false, 0);

                // Refreshes the overlay after Excel has scrolled.
                OverlayLayer.Current._updateVisibleRanges();
            }
            return;
        }

        /// <summary>
        /// Re-roots the view. With both arguments null, the root is the vertex at the top-left cell
        /// of Excel's selection, which may be null. Otherwise Excel selects the vertex's range, or
        /// the history item's range when there is no vertex; the vertex wins if both are given.
        /// </summary>
        public void ChangeCurrentCell(SubGraphVertex vertex, HistoryItem historyItem)
        {
            context.UpdateFlashVertex(null);

            if (vertex == null && historyItem == null)
            {
                var application = (Application)ExcelDnaUtil.Application;
                // [1, 1] takes the top-left cell of a multi-cell selection. The vertex must start
                // at that exact cell.
                var range = ((Range)application.Selection)[1, 1] as Range;

                vertex = context.Vertices.FirstOrDefault(v => 
                    v.SheetName == range.Worksheet.Name && 
                    v.Area.StartRow == range.Row && 
                    v.Area.StartCol == range.Column
                );
            }
            else
            {
                Range range;
                if (vertex != null)
                    range = workbook.Sheets[vertex.SheetName].Range[vertex.Range] as Range;
                else
                    range = workbook.Sheets[historyItem.SheetName].Range[historyItem.Range] as Range;

                Worksheet worksheet = (Worksheet)range.Parent;

                if (workbook.ActiveSheet.Name != worksheet.Name)
                    worksheet.Select();

                range.Select();
            }

            context.Load(vertex, historyItem);
            MeasureWidths();
            // Queued at Input priority, below Loaded and Render, so centering runs after the
            // reloaded lists have been laid out.
            Dispatcher.BeginInvoke(new Action(ScrollIntoCenter), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Centers the graph list on the first vertex that has no edge type. Nothing moves if there
        /// is none.
        /// </summary>
        private void ScrollIntoCenter()
        {
            SubGraphVertex first = context.Vertices.FirstOrDefault(v => v.EdgeType == GraphEdgeType.None);
            if (first != null)
                graphBox.ScrollToCenterOfView(first);
        }
    }
}
