/*
 * Draws a small 5-by-5 preview of an Excel table style inside a WPF element. When the data context
 * becomes a table style item, the element queues a Render-priority dispatcher callback that reads
 * the style's nine table style elements once through Excel interop into cached brush snapshots,
 * then invalidates itself. OnRender walks the grid and, for each cell, asks the Get*Brush
 * resolvers for a fill, a text-stroke colour and four border colours. Each resolver layers
 * whole-table, banding, last/first column, header and total row settings, later layers overriding
 * earlier ones, gated by the item's context flags; property changes on the item only trigger a
 * redraw from the cached snapshots.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.ComponentModel;
using Microsoft.Office.Interop.Excel;
using System.Windows.Threading;

namespace PrilaNex.net
{
    /// <summary>
    /// The weak-event listener interface lets the item's PropertyChanged reach this element without
    /// the item holding a strong reference to it.
    /// </summary>
    public class TableStyleView : FrameworkElement, IWeakEventListener
    {
        /// <summary>
        /// Gate for OnRender: false from every data context change until the queued SetStyles
        /// callback has filled the cached element snapshots, so the resolvers never read unset
        /// snapshots.
        /// </summary>
        private Boolean stylesSet;
        /// <summary>
        /// Excel style read from the current item; SetStyles reads its elements through interop.
        /// </summary>
        private TableStyle style;
        /// <summary>
        /// Current data context when it is a table style item, otherwise null; also compared
        /// against the queued item to drop stale callbacks.
        /// </summary>
        private FormatAsTableContext.TableStyleItem item;
        /// <summary>
        /// One preview cell is 12 wide and 9 high, so five columns take 60 and five rows take 45.
        /// </summary>
        private const double dashedCellWidth = 12;
        private const double dashedCellHeight = 9;

        /// <summary>
        /// Fixes the element at 61 by 46, one unit more than the 60 by 45 grid in each direction so
        /// the right and bottom border lines drawn at x = 60 and y = 45 stay inside the element.
        /// </summary>
        public TableStyleView()
        {
            this.Height = 46;
            this.Width = 61;
            this.DataContextChanged += new DependencyPropertyChangedEventHandler(TableStyleView_DataContextChanged);
            // Aliased edges keep the one-unit border and text lines sharp instead of blurring them
            // across two pixels.
            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
        }

        /// <summary>
        /// Rebinds the preview to a new data context and defers the interop reads to the
        /// dispatcher.
        /// </summary>
        private void TableStyleView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Cleared first so that, until the queued callback finishes, OnRender draws nothing
            // rather than brushes cached for a previous item.
            stylesSet = false;
            item = this.DataContext as FormatAsTableContext.TableStyleItem;
            // A non-table-style context leaves the preview blank; style keeps whatever it held
            // before, but the cleared flag stops it from being drawn.
            if (item == null)
            {
                return;
            }
            style = item.Style;
            // An empty property name subscribes to changes of every property on the item.
            PropertyChangedEventManager.AddListener(item, this, String.Empty);
            // Captures the item this callback is meant for, so the callback can tell whether the
            // data context has changed again before it runs.
            FormatAsTableContext.TableStyleItem queuedItem = item;
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // If another data context change arrived meanwhile, this callback belongs to
                    // an older item and quits; the newer change queued its own callback.
                    if (this.item != queuedItem)
                    {
                        return;
                    }
                    // SetStyles must finish before stylesSet is raised, because the resolvers
                    // called from OnRender read the snapshots it builds.
                    this.SetStyles();
                    this.stylesSet = true;
                    this.InvalidateVisual();
                }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Any PropertyChanged on the item redraws the grid. The cached snapshots are not rebuilt,
        /// but the resolvers re-read the item's context flags, so flag changes show up. Returning
        /// true reports the event as handled; other managers return false.
        /// </summary>
        public Boolean ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            if (managerType == typeof(PropertyChangedEventManager))
            {
                this.InvalidateVisual();
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// Paints the 5-by-5 grid row by row, left to right, each cell 12 by 9.
        /// </summary>
        protected override void  OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Nothing is drawn until the dispatched callback has built the snapshots for the
            // current item.
            if (this.stylesSet == false)
            {
                return;
            }

            double x = 0;
            double y = 0;

            if (this.style != null)
            {
                for (int row = 0; row < 5; row++)
                {
                    for (int col = 0; col < 5; col++)
                    {
                        // Each cell's six colours are resolved independently from its row and
                        // column; row 0 and row 4 and column 0 and column 4 are the places where
                        // header, total row, first and last column settings can apply.
                        SolidColorBrush brush = GetBackgroundBrush(row, col);
                        SolidColorBrush fontBrush = GetFontBrush(row, col);
                        SolidColorBrush leftBorder = GetLeftBorderBrush(row, col);
                        SolidColorBrush rightBorder = GetRightBorderBrush(row, col);
                        SolidColorBrush topBorder = GetTopBorderBrush(row, col);
                        SolidColorBrush bottomBorder = GetBottomBorderBrush(row, col);

                        // x is advanced by MakeDashedBox through the ref argument; the row loop
                        // then moves y down one cell and resets x to 0.
                        MakeDashedBox(drawingContext, ref x, ref y, brush, fontBrush, leftBorder, topBorder, rightBorder, bottomBorder, row == 0);
                    }
                    y += dashedCellHeight;
                    x = 0;
                }
            }
        }

        /// <summary>
        /// Converts the Color of an Excel Interior, Font or Border to a WPF Color. The parameter is
        /// dynamic because those are different COM types with the same ColorIndex and Color
        /// members. hasValue is true only when a real colour was read; automatic, none, undefined
        /// or failing reads give Transparent with hasValue false, and callers then keep the colour
        /// from a lower layer.
        /// </summary>
        private static Color FromExcelColor(dynamic colorItem, out Boolean hasValue)
        {
            hasValue = false;

            try
            {
                object colorIndex = colorItem.ColorIndex;

                // DBNull or the automatic or none index means the element does not set this
                // colour, so no value is reported.
                if (colorIndex == System.DBNull.Value ||
                    (colorIndex as int?) == (int)Microsoft.Office.Interop.Excel.Constants.xlAutomatic ||
                    (colorIndex as int?) == (int)Microsoft.Office.Interop.Excel.Constants.xlNone)
                {
                    return (Colors.Transparent);
                }

                // Excel returns Color boxed as a double, so it is unboxed to double before
                // narrowing to Int32; unboxing straight to Int32 would throw.
                Int32 color = (Int32)(double)colorItem.Color;

                // Excel packs colours with red in the lowest byte: 255 is pure red, and 16711680
                // (255 shifted left by 16) is pure blue.
                byte red = (byte)((color >> 0) & 0xFF);
                byte green = (byte)((color >> 8) & 0xFF);
                byte blue = (byte)((color >> 16) & 0xFF);

                hasValue = true;

                return (Color.FromRgb(red, green, blue));
            }
            catch
            { }
            // Reached only when the interop read threw; the failure is treated like an unset
            // colour.
            return (Colors.Transparent);
        }

        /// <summary>
        /// Draws one cell at (x, y): the fill, then top, right, bottom and left border lines, then
        /// a short horizontal line standing in for text, and advances x by one cell width. The next
        /// cell's left line lies on this cell's right line and is drawn later, as is the next row's
        /// top line over this row's bottom line.
        /// </summary>
        public void MakeDashedBox(DrawingContext drawingContext, ref double x, ref double y, Brush backBrush,
            Brush fontBrush, Brush leftBorder, Brush topBorder, Brush rightBorder, Brush bottomBorder, Boolean isHeader)
        {
            drawingContext.DrawRectangle(backBrush, null, new Rect(x, y, dashedCellWidth, dashedCellHeight));
            drawingContext.DrawLine(new Pen(topBorder, 1), new Point(x, y), new Point(x + dashedCellWidth, y));
            drawingContext.DrawLine(new Pen(rightBorder, 1), new Point(x + dashedCellWidth, y), new Point(x + dashedCellWidth, y + 9));
            drawingContext.DrawLine(new Pen(bottomBorder, 1), new Point(x, y + 9), new Point(x + dashedCellWidth, y + 9));
            drawingContext.DrawLine(new Pen(leftBorder, 1), new Point(x, y), new Point(x, y + 9));

            // The text line runs from 3 units inside the left edge to 3 inside the right edge, at
            // 4 units down, so it spans 6 of the 12 units.
            drawingContext.DrawLine(new Pen(fontBrush, 1), new Point(x + 3, y + 4), new Point(x + dashedCellWidth - 3, y + 4));

            x += dashedCellWidth;
        }

        /// <summary>
        /// Snapshot of one table style element: its format flag, stripe size, and a brush plus
        /// validity flag for the fill, font and six border positions. Reading everything once in
        /// the constructor keeps the per-cell resolvers off the interop layer during rendering.
        /// </summary>
        internal class TableStyleElementItem
        {
            public TableStyleElementItem(TableStyleElement element)
            {
                this.StyleElement = element;
                this.StyleElementHasFormat = this.StyleElement.HasFormat;
                try
                {
                    // Reading StripeSize can throw; the value then falls back to 1, the same size
                    // the resolvers use for elements without a format.
                    this.StyleElementStripeSize = this.StyleElement.StripeSize;
                }
                catch
                {
                    this.StyleElementStripeSize = 1;
                }

                Boolean hasValue;
                // Every brush is created even when its flag is false; the flag, not the brush,
                // decides whether a resolver uses it.
                this.BackBrush = new SolidColorBrush(FromExcelColor(element.Interior, out hasValue));
                this.ValidBackBrush = hasValue;
                this.FontBrush = new SolidColorBrush(FromExcelColor(element.Font, out hasValue));
                this.ValidFontBrush = hasValue;

                // Outer edges and the inside vertical and horizontal lines are read separately, so
                // the resolvers can tell a grid's outer border from its inner lines.
                Borders borders = element.Borders;

                this.LeftBorderBrush = new SolidColorBrush(FromExcelColor(borders[XlBordersIndex.xlEdgeLeft], out hasValue));
                this.ValidLeftBorderBrush = hasValue;
                this.RightBorderBrush = new SolidColorBrush(FromExcelColor(borders[XlBordersIndex.xlEdgeRight], out hasValue));
                this.ValidRightBorderBrush = hasValue;
                this.TopBorderBrush = new SolidColorBrush(FromExcelColor(borders[XlBordersIndex.xlEdgeTop], out hasValue));
                this.ValidTopBorderBrush = hasValue;
                this.BottomBorderBrush = new SolidColorBrush(FromExcelColor(borders[XlBordersIndex.xlEdgeBottom], out hasValue));
                this.ValidBottomBorderBrush = hasValue;
                this.VerticleBorderBrush = new SolidColorBrush(FromExcelColor(borders[XlBordersIndex.xlInsideVertical], out hasValue));
                this.ValidVerticleBorderBrush = hasValue;
                this.HorizontalBorderBrush = new SolidColorBrush(FromExcelColor(borders[XlBordersIndex.xlInsideHorizontal], out hasValue));
                this.ValidHorizontalBorderBrush = hasValue;
            }

            public TableStyleElement StyleElement { get; set; }
            public Boolean StyleElementHasFormat { get; }
            public Int32 StyleElementStripeSize { get; }

            public SolidColorBrush BackBrush { get; set; }
            public Boolean ValidBackBrush { get; set; }

            public SolidColorBrush FontBrush { get; set; }
            public Boolean ValidFontBrush { get; set; }

            public SolidColorBrush LeftBorderBrush { get; set; }
            public Boolean ValidLeftBorderBrush { get; set; }

            public SolidColorBrush RightBorderBrush { get; set; }
            public Boolean ValidRightBorderBrush { get; set; }

            public SolidColorBrush TopBorderBrush { get; set; }
            public Boolean ValidTopBorderBrush { get; set; }

            public SolidColorBrush BottomBorderBrush { get; set; }
            public Boolean ValidBottomBorderBrush { get; set; }

            public SolidColorBrush VerticleBorderBrush { get; set; }
            public Boolean ValidVerticleBorderBrush { get; set; }

            public SolidColorBrush HorizontalBorderBrush { get; set; }
            public Boolean ValidHorizontalBorderBrush { get; set; }
        }

        /// <summary>
        /// Snapshots of the nine style elements, filled by SetStyles and read by the resolvers
        /// during OnRender.
        /// </summary>
        private TableStyleElementItem table { get; set; }
        private TableStyleElementItem header { get; set; }
        private TableStyleElementItem stp1 { get; set; }
        private TableStyleElementItem stp2 { get; set; }
        private TableStyleElementItem firstCol { get; set; }
        private TableStyleElementItem lastCol { get; set; }
        private TableStyleElementItem colStp1 { get; set; }
        private TableStyleElementItem colStp2 { get; set; }
        private TableStyleElementItem totalRow { get; set; }

        /// <summary>
        /// Rebuilds all nine snapshots from the current style; style must be non-null, which the
        /// data context handler guarantees before queuing this call.
        /// </summary>
        public void SetStyles()
        {
            TableStyleElements styles = this.style.TableStyleElements;

            this.table = new TableStyleElementItem(styles[XlTableStyleElementType.xlWholeTable]);
            this.header = new TableStyleElementItem(styles[XlTableStyleElementType.xlHeaderRow]);
            this.stp1 = new TableStyleElementItem(styles[XlTableStyleElementType.xlRowStripe1]);
            this.stp2 = new TableStyleElementItem(styles[XlTableStyleElementType.xlRowStripe2]);
            this.firstCol = new TableStyleElementItem(styles[XlTableStyleElementType.xlFirstColumn]);
            this.lastCol = new TableStyleElementItem(styles[XlTableStyleElementType.xlLastColumn]);
            this.colStp1 = new TableStyleElementItem(styles[XlTableStyleElementType.xlColumnStripe1]);
            this.colStp2 = new TableStyleElementItem(styles[XlTableStyleElementType.xlColumnStripe2]);
            this.totalRow = new TableStyleElementItem(styles[XlTableStyleElementType.xlTotalRow]);
        }

        /// <summary>
        /// Resolves a cell's fill. It starts from white, then lets each layer that has a real
        /// colour replace it in this order: whole table, column stripes, row stripes, last column,
        /// first column, header row, total row. The last matching layer wins, so a header colour
        /// beats a stripe colour in row 0.
        /// </summary>
        private SolidColorBrush GetBackgroundBrush(int row, int col)
        {
            SolidColorBrush backBrush = Brushes.White;

            if (this.table.ValidBackBrush == true)
            {
                backBrush = this.table.BackBrush;
            }

            if (item.Context.IsBandedColsApplicable == true)
            {
                // A stripe element's own size counts only when it has a format; otherwise that
                // stripe is one column wide.
                int sp1 = this.colStp1.StyleElementHasFormat ? this.colStp1.StyleElementStripeSize : 1;
                int sp2 = this.colStp2.StyleElementHasFormat ? this.colStp2.StyleElementStripeSize : 1;
                // The column number from 1 is reduced modulo the stripe period. With both sizes 1
                // the period is 2: column 0 gives 1, not above sp1, so stripe 1; column 1 gives 0.
                // A zero remainder marks the last column of a period and is lifted above sp1, so
                // it falls to stripe 2.
                int calcRow = (col + 1) % (sp1 + sp2);

                if (calcRow == 0)
                {
                    calcRow = sp1 + sp1;
                }

                TableStyleElementItem bandStyle = calcRow > sp1 ? this.colStp2 : this.colStp1;

                if (bandStyle.ValidBackBrush == true)
                {
                    backBrush = bandStyle.BackBrush;
                }
            }

            if (item.Context.IsBandedRowsApplicable == true)
            {
                // With a header row shown, row 0 is the header and takes no row stripe.
                if (!(item.Context.IsHeaderRowApplicable && (row == 0)))
                {
                    int sp1 = this.stp1.StyleElementHasFormat ? this.stp1.StyleElementStripeSize : 1;
                    int sp2 = this.stp2.StyleElementHasFormat ? this.stp2.StyleElementStripeSize : 1;
                    // With a header the data rows start at row 1, so row is used as is; without
                    // one row 0 is the first data row, so 1 is added. With a header and both sizes
                    // 1, row 1 gives remainder 1 and stripe 1, row 2 gives 0 and stripe 2.
                    int calcRow = (item.Context.IsHeaderRowApplicable ? row : (row+1)) % (sp1 + sp2);

                    if (calcRow == 0)
                    {
                        calcRow = sp1 + sp1;
                    }

                    TableStyleElementItem bandStyle = calcRow > sp1 ? this.stp2 : this.stp1;

                    if (bandStyle.ValidBackBrush == true)
                    {
                        backBrush = bandStyle.BackBrush;
                    }
                }
            }

            // Column 4 is the last column and column 0 the first of the preview grid; first-column
            // settings are checked after last-column ones and override them.
            if ((item.Context.IsLastColumnApplicable == true) && (col == 4) && this.lastCol.ValidBackBrush == true)
            {
                backBrush = this.lastCol.BackBrush;
            }

            if ((item.Context.IsFirstColumnApplicable == true) && (col == 0) && this.firstCol.ValidBackBrush == true)
            {
                backBrush = this.firstCol.BackBrush;
            }

            // Row 0 is the header and row 4 the total row; total row is checked last and so has
            // the highest precedence.
            if ((item.Context.IsHeaderRowApplicable == true) && (row == 0) && this.header.ValidBackBrush == true)
            {
                backBrush = this.header.BackBrush;
            }

            if ((item.Context.IsTotalRowApplicable == true) && (row == 4) && this.totalRow.ValidBackBrush == true)
            {
                backBrush = this.totalRow.BackBrush;
            }

            return (backBrush);
        }

        /// <summary>
        /// Resolves the colour of the cell's text line using the same layers and order as the fill,
        /// starting from black instead of white.
        /// </summary>
        private SolidColorBrush GetFontBrush(int row, int col)
        {
            SolidColorBrush fontBrush = Brushes.Black;

            if (this.table.ValidFontBrush == true)
            {
                fontBrush = this.table.FontBrush;
            }

            if (item.Context.IsBandedColsApplicable == true)
            {
                int sp1 = this.colStp1.StyleElementHasFormat ? this.colStp1.StyleElementStripeSize : 1;
                int sp2 = this.colStp2.StyleElementHasFormat ? this.colStp2.StyleElementStripeSize : 1;
                int calcRow = (col + 1) % (sp1 + sp2);

                if (calcRow == 0)
                {
                    calcRow = sp1 + sp1;
                }

                TableStyleElementItem bandStyle = calcRow > sp1 ? this.colStp2 : this.colStp1;

                if (bandStyle.ValidFontBrush == true)
                {
                    fontBrush = bandStyle.FontBrush;
                }
            }

            if (item.Context.IsBandedRowsApplicable == true)
            {
                if (!(item.Context.IsHeaderRowApplicable && (row == 0)))
                {
                    int sp1 = this.stp1.StyleElementHasFormat ? this.stp1.StyleElementStripeSize : 1;
                    int sp2 = this.stp2.StyleElementHasFormat ? this.stp2.StyleElementStripeSize : 1;
                    int calcRow = (item.Context.IsHeaderRowApplicable ? row : (row + 1)) % (sp1 + sp2);

                    if (calcRow == 0)
                    {
                        calcRow = sp1 + sp1;
                    }

                    TableStyleElementItem bandStyle = calcRow > sp1 ? this.stp2 : this.stp1;

                    if (bandStyle.ValidFontBrush == true)
                    {
                        fontBrush = bandStyle.FontBrush;
                    }
                }
            }

            if ((item.Context.IsLastColumnApplicable == true) && (col == 4) && this.lastCol.ValidFontBrush == true)
            {
                fontBrush = this.lastCol.FontBrush;
            }

            if ((item.Context.IsFirstColumnApplicable == true) && (col == 0) && this.firstCol.ValidFontBrush == true)
            {
                fontBrush = this.firstCol.FontBrush;
            }

            if ((item.Context.IsHeaderRowApplicable == true) && (row == 0) && this.header.ValidFontBrush == true)
            {
                fontBrush = this.header.FontBrush;
            }

            if ((item.Context.IsTotalRowApplicable == true) && (row == 4) && this.totalRow.ValidFontBrush == true)
            {
                fontBrush = this.totalRow.FontBrush;
            }

            return (fontBrush);
        }

        /// <summary>
        /// Resolves a cell's left border. Column 0 sits on the table's outer left edge and takes
        /// the left-edge colour; other columns sit on an inner line and take the inside vertical
        /// colour. Layers then apply in the same order as the fill, starting from transparent.
        /// </summary>
        private SolidColorBrush GetLeftBorderBrush(int row, int col)
        {
            SolidColorBrush borderBrush = Brushes.Transparent;

            if ((col == 0) && (this.table.ValidLeftBorderBrush == true))
            {
                borderBrush = this.table.LeftBorderBrush;
            }

            if ((col != 0) && (this.table.ValidVerticleBorderBrush == true))
            {
                borderBrush = this.table.VerticleBorderBrush;
            }

            // Column stripes use only their left-edge colour for every column, while row stripes,
            // header and total row choose between edge and inside vertical by column.
            if (item.Context.IsBandedColsApplicable == true)
            {
                int sp1 = this.colStp1.StyleElementHasFormat ? this.colStp1.StyleElementStripeSize : 1;
                int sp2 = this.colStp2.StyleElementHasFormat ? this.colStp2.StyleElementStripeSize : 1;
                int calcRow = (col + 1) % (sp1 + sp2);

                if (calcRow == 0)
                {
                    calcRow = sp1 + sp1;
                }

                TableStyleElementItem bandStyle = calcRow > sp1 ? this.colStp2 : this.colStp1;

                if (bandStyle.ValidLeftBorderBrush == true)
                {
                    borderBrush = bandStyle.LeftBorderBrush;
                }
            }

            if (item.Context.IsBandedRowsApplicable == true)
            {
                if (!(item.Context.IsHeaderRowApplicable && (row == 0)))
                {
                    int sp1 = this.stp1.StyleElementHasFormat ? this.stp1.StyleElementStripeSize : 1;
                    int sp2 = this.stp2.StyleElementHasFormat ? this.stp2.StyleElementStripeSize : 1;
                    int calcRow = (item.Context.IsHeaderRowApplicable ? row : (row + 1)) % (sp1 + sp2);

                    if (calcRow == 0)
                    {
                        calcRow = sp1 + sp1;
                    }

                    TableStyleElementItem bandStyle = calcRow > sp1 ? this.stp2 : this.stp1;

                    if ((col == 0) && (bandStyle.ValidLeftBorderBrush == true))
                    {
                        borderBrush = bandStyle.LeftBorderBrush;
                    }

                    if ((col != 0) && (bandStyle.ValidVerticleBorderBrush == true))
                    {
                        borderBrush = bandStyle.VerticleBorderBrush;
                    }
                }
            }

            if ((item.Context.IsLastColumnApplicable == true) && (col == 4) && this.lastCol.ValidLeftBorderBrush == true)
            {
                borderBrush = this.lastCol.LeftBorderBrush;
            }

            if ((item.Context.IsFirstColumnApplicable == true) && (col == 0) && this.firstCol.ValidLeftBorderBrush == true)
            {
                borderBrush = this.firstCol.LeftBorderBrush;
            }

            if (item.Context.IsHeaderRowApplicable == true && (row == 0))
            {
                if ((col == 0) && (this.header.ValidLeftBorderBrush == true))
                {
                    borderBrush = this.header.LeftBorderBrush;
                }

                if ((col != 0) && (this.header.ValidVerticleBorderBrush == true))
                {
                    borderBrush = this.header.VerticleBorderBrush;
                }
            }

            if ((item.Context.IsTotalRowApplicable == true) && (row == 4))
            {
                if ((col == 0) && (this.totalRow.ValidLeftBorderBrush == true))
                {
                    borderBrush = this.totalRow.LeftBorderBrush;
                }

                if ((col != 0) && (this.totalRow.ValidVerticleBorderBrush == true))
                {
                    borderBrush = this.totalRow.VerticleBorderBrush;
                }
            }

            return (borderBrush);
        }

        /// <summary>
        /// Resolves a cell's right border, mirroring the left-border resolver: column 4 lies on the
        /// outer right edge and takes the right-edge colour, other columns take the inside vertical
        /// colour.
        /// </summary>
        private SolidColorBrush GetRightBorderBrush(int row, int col)
        {
            SolidColorBrush borderBrush = Brushes.Transparent;

            if ((col == 4) && (this.table.ValidRightBorderBrush == true))
            {
                borderBrush = this.table.RightBorderBrush;
            }

            if ((col != 4) && (this.table.ValidVerticleBorderBrush == true))
            {
                borderBrush = this.table.VerticleBorderBrush;
            }

            // Column stripes use only their right-edge colour, whatever the column.
            if (item.Context.IsBandedColsApplicable == true)
            {
                int sp1 = this.colStp1.StyleElementHasFormat ? this.colStp1.StyleElementStripeSize : 1;
                int sp2 = this.colStp2.StyleElementHasFormat ? this.colStp2.StyleElementStripeSize : 1;
                int calcRow = (col + 1) % (sp1 + sp2);

                if (calcRow == 0)
                {
                    calcRow = sp1 + sp1;
                }

                TableStyleElementItem bandStyle = calcRow > sp1 ? this.colStp2 : this.colStp1;

                if (bandStyle.ValidRightBorderBrush == true)
                {
                    borderBrush = bandStyle.RightBorderBrush;
                }
            }

            if (item.Context.IsBandedRowsApplicable == true)
            {
                if (!(item.Context.IsHeaderRowApplicable && (row == 0)))
                {
                    int sp1 = this.stp1.StyleElementHasFormat ? this.stp1.StyleElementStripeSize : 1;
                    int sp2 = this.stp2.StyleElementHasFormat ? this.stp2.StyleElementStripeSize : 1;
                    int calcRow = (item.Context.IsHeaderRowApplicable ? row : (row + 1)) % (sp1 + sp2);

                    if (calcRow == 0)
                    {
                        calcRow = sp1 + sp1;
                    }

                    TableStyleElementItem bandStyle = calcRow > sp1 ? this.stp2 : this.stp1;

                    if ((col == 4) && (bandStyle.ValidRightBorderBrush == true))
                    {
                        borderBrush = bandStyle.RightBorderBrush;
                    }

                    if ((col != 4) && (bandStyle.ValidVerticleBorderBrush == true))
                    {
                        borderBrush = bandStyle.VerticleBorderBrush;
                    }
                }
            }

            if ((item.Context.IsLastColumnApplicable == true) && (col == 4) && this.lastCol.ValidRightBorderBrush == true)
            {
                borderBrush = this.lastCol.RightBorderBrush;
            }

            if ((item.Context.IsFirstColumnApplicable == true) && (col == 0) && this.firstCol.ValidRightBorderBrush == true)
            {
                borderBrush = this.firstCol.RightBorderBrush;
            }

            if (item.Context.IsHeaderRowApplicable == true && (row == 0))
            {
                if ((col == 4) && (this.header.ValidRightBorderBrush == true))
                {
                    borderBrush = this.header.RightBorderBrush;
                }

                if ((col != 4) && (this.header.ValidVerticleBorderBrush == true))
                {
                    borderBrush = this.header.VerticleBorderBrush;
                }
            }

            if ((item.Context.IsTotalRowApplicable == true) && (row == 4))
            {
                if ((col == 4) && (this.totalRow.ValidRightBorderBrush == true))
                {
                    borderBrush = this.totalRow.RightBorderBrush;
                }

                if ((col != 4) && (this.totalRow.ValidVerticleBorderBrush == true))
                {
                    borderBrush = this.totalRow.VerticleBorderBrush;
                }
            }

            return (borderBrush);
        }

        /// <summary>
        /// Resolves a cell's top border. Row 0 lies on the outer top edge and takes the top-edge
        /// colour, other rows take the inside horizontal colour; column stripes and first/last
        /// column make the same choice by row, while row stripes, header and total row use their
        /// top-edge colour.
        /// </summary>
        private SolidColorBrush GetTopBorderBrush(int row, int col)
        {
            SolidColorBrush borderBrush = Brushes.Transparent;

            if ((row == 0) && (this.table.ValidTopBorderBrush == true))
            {
                borderBrush = this.table.TopBorderBrush;
            }

            if ((row != 0) && (this.table.ValidHorizontalBorderBrush == true))
            {
                borderBrush = this.table.HorizontalBorderBrush;
            }

            if (item.Context.IsBandedColsApplicable == true)
            {
                int sp1 = this.colStp1.StyleElementHasFormat ? this.colStp1.StyleElementStripeSize : 1;
                int sp2 = this.colStp2.StyleElementHasFormat ? this.colStp2.StyleElementStripeSize : 1;
                int calcRow = (col + 1) % (sp1 + sp2);

                if (calcRow == 0)
                {
                    calcRow = sp1 + sp1;
                }

                TableStyleElementItem bandStyle = calcRow > sp1 ? this.colStp2 : this.colStp1;

                if ((row == 0) && (bandStyle.ValidTopBorderBrush == true))
                {
                    borderBrush = bandStyle.TopBorderBrush;
                }

                if ((row != 0) && (bandStyle.ValidHorizontalBorderBrush == true))
                {
                    borderBrush = bandStyle.HorizontalBorderBrush;
                }
            }

            // Row stripes give their top-edge colour to every row they cover, not the inside
            // horizontal one.
            if (item.Context.IsBandedRowsApplicable == true)
            {
                if (!(item.Context.IsHeaderRowApplicable && (row == 0)))
                {
                    int sp1 = this.stp1.StyleElementHasFormat ? this.stp1.StyleElementStripeSize : 1;
                    int sp2 = this.stp2.StyleElementHasFormat ? this.stp2.StyleElementStripeSize : 1;
                    int calcRow = (item.Context.IsHeaderRowApplicable ? row : (row + 1)) % (sp1 + sp2);

                    if (calcRow == 0)
                    {
                        calcRow = sp1 + sp1;
                    }

                    TableStyleElementItem bandStyle = calcRow > sp1 ? this.stp2 : this.stp1;

                    if (bandStyle.ValidTopBorderBrush == true)
                    {
                        borderBrush = bandStyle.TopBorderBrush;
                    }
                }
            }

            if ((item.Context.IsLastColumnApplicable == true) && (col == 4))
            {
                if ((row == 0) && this.lastCol.ValidTopBorderBrush == true)
                {
                    borderBrush = this.lastCol.TopBorderBrush;
                }

                if ((row != 0) && this.lastCol.ValidHorizontalBorderBrush == true)
                {
                    borderBrush = this.lastCol.HorizontalBorderBrush;
                }
            }

            if ((item.Context.IsFirstColumnApplicable == true) && (col == 0))
            {
                if ((row == 0) && this.firstCol.ValidTopBorderBrush == true)
                {
                    borderBrush = this.firstCol.TopBorderBrush;
                }

                if ((row != 0) && (this.firstCol.ValidHorizontalBorderBrush == true))
                {
                    borderBrush = this.firstCol.HorizontalBorderBrush;
                }
            }

            // Header and total row contribute only their top-edge colour, applied after all other
            // layers.
            if ((item.Context.IsHeaderRowApplicable == true) && (row == 0) && this.header.ValidTopBorderBrush == true)
            {
                borderBrush = this.header.TopBorderBrush;
            }

            if ((item.Context.IsTotalRowApplicable == true) && (row == 4) && this.totalRow.ValidTopBorderBrush == true)
            {
                borderBrush = this.totalRow.TopBorderBrush;
            }

            return (borderBrush);
        }

        /// <summary>
        /// Resolves a cell's bottom border, mirroring the top-border resolver with row 4 as the
        /// outer bottom edge: row 4 takes the bottom-edge colour, other rows the inside horizontal
        /// colour.
        /// </summary>
        private SolidColorBrush GetBottomBorderBrush(int row, int col)
        {
            SolidColorBrush borderBrush = Brushes.Transparent;

            if ((row == 4) && (this.table.ValidBottomBorderBrush == true))
            {
                borderBrush = this.table.BottomBorderBrush;
            }

            if ((row != 4) && (this.table.ValidHorizontalBorderBrush == true))
            {
                borderBrush = this.table.HorizontalBorderBrush;
            }

            if (item.Context.IsBandedColsApplicable == true)
            {
                int sp1 = this.colStp1.StyleElementHasFormat ? this.colStp1.StyleElementStripeSize : 1;
                int sp2 = this.colStp2.StyleElementHasFormat ? this.colStp2.StyleElementStripeSize : 1;
                int calcRow = (col + 1) % (sp1 + sp2);

                if (calcRow == 0)
                {
                    calcRow = sp1 + sp1;
                }

                TableStyleElementItem bandStyle = calcRow > sp1 ? this.colStp2 : this.colStp1;

                if ((row == 4) && (bandStyle.ValidBottomBorderBrush == true))
                {
                    borderBrush = bandStyle.BottomBorderBrush;
                }

                if ((row != 4) && (bandStyle.ValidHorizontalBorderBrush == true))
                {
                    borderBrush = bandStyle.HorizontalBorderBrush;
                }
            }

            // Row stripes give their bottom-edge colour to every row they cover.
            if (item.Context.IsBandedRowsApplicable == true)
            {
                if (!(item.Context.IsHeaderRowApplicable && (row == 0)))
                {
                    int sp1 = this.stp1.StyleElementHasFormat ? this.stp1.StyleElementStripeSize : 1;
                    int sp2 = this.stp2.StyleElementHasFormat ? this.stp2.StyleElementStripeSize : 1;
                    int calcRow = (item.Context.IsHeaderRowApplicable ? row : (row + 1)) % (sp1 + sp2);

                    if (calcRow == 0)
                    {
                        calcRow = sp1 + sp1;
                    }

                    TableStyleElementItem bandStyle = calcRow > sp1 ? this.stp2 : this.stp1;

                    if (bandStyle.ValidBottomBorderBrush == true)
                    {
                        borderBrush = bandStyle.BottomBorderBrush;
                    }
                }
            }

            if ((item.Context.IsLastColumnApplicable == true) && (col == 4))
            {
                if ((row == 4) && this.lastCol.ValidBottomBorderBrush == true)
                {
                    borderBrush = this.lastCol.BottomBorderBrush;
                }

                if ((row != 4) && (this.lastCol.ValidHorizontalBorderBrush == true))
                {
                    borderBrush = this.lastCol.HorizontalBorderBrush;
                }
            }

            if ((item.Context.IsFirstColumnApplicable == true) && (col == 0))
            {
                if ((row == 4) && this.firstCol.ValidBottomBorderBrush == true)
                {
                    borderBrush = this.firstCol.BottomBorderBrush;
                }

                if ((row != 4) && (this.firstCol.ValidHorizontalBorderBrush == true))
                {
                    borderBrush = this.firstCol.HorizontalBorderBrush;
                }
            }

            // The header's bottom edge is applied to row 0 and the total row's bottom edge to row
            // 4, after every other layer.
            if ((item.Context.IsHeaderRowApplicable == true) && (row == 0) && this.header.ValidBottomBorderBrush == true)
            {
                borderBrush = this.header.BottomBorderBrush;
            }

            if ((item.Context.IsTotalRowApplicable == true) && (row == 4) && this.totalRow.ValidBottomBorderBrush == true)
            {
                borderBrush = this.totalRow.BottomBorderBrush;
            }

            return (borderBrush);
        }
    }
}
