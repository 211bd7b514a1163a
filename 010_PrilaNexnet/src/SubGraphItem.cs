/*
 * Draws, for one list entry bound to a SubGraphVertex, the connector lines linking it to related
 * entries: a generator-coloured chain left of an inner panel named "panel" and an output-dependent
 * chain right of it. OnRender measures that panel in the item's coordinates, then each vertex
 * subtype picks which pieces the three helpers add: a start circle, vertical runs, a branch and an
 * arrowhead pointing at the panel. Double-clicking narrows the vertex to its starting cell and
 * passes it to the enclosing RelationsControl.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace PrilaNex.net
{
    class SubGraphItem : ListBoxItem
    {
        public SubGraphItem()
        {
            // Removes the dashed focus rectangle so it does not overlay the drawn connectors.
            FocusVisualStyle = null;
            DataContextChanged += SubGraphItem_DataContextChanged;
        }

        /// <summary>
        /// Shared by all items and resolved on a first render; a lookup that yields no Brush leaves
        /// the field null, so it is retried next render.
        /// </summary>
        private static Brush generatorBrush;
        private static Brush outputDependentBrush;

        private void SubGraphItem_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // OnRender draws from DataContext, so without this a new vertex would keep showing the
            // previous connectors.
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (generatorBrush == null)
            {
                generatorBrush = FindResource("generator") as Brush;
            }
            if (outputDependentBrush == null)
            {
                outputDependentBrush = FindResource("outputDependent") as Brush;
            }
            base.OnRender(drawingContext);

            // Positions are measured in this item's own device-independent coordinates, starting
            // from its origin.
            Point start = new Point(0, 0);
            // The template must contain a Panel named "panel", since First throws otherwise; every
            // x below comes from its edges and y from its vertical centre.
            var verticalPanel = TreeExtensions.Descendants<Panel>(this).First(r => r.Name == "panel");
            Point verticalPanelLeft = verticalPanel.TranslatePoint(new Point(0, verticalPanel.ActualHeight / 2), this);
            Point verticalPanelRight = verticalPanelLeft;
            verticalPanelRight.Offset(verticalPanel.ActualWidth, 0);

            // Midpoint between this item's left edge and the panel's left edge, taken from points
            // translated into local coordinates; a panel 40 px in gives left = 20,
            // leftEllipseWidth = 40, circle radius 8.
            double left = (verticalPanelLeft.X - start.X) * 0.5;
            // Midpoint between the panel's right edge and this item's right edge: ActualWidth 300
            // with the panel ending at 260 gives right = 280, rightEllipseWidth = 40, radius 8.
            double right = (verticalPanelRight.X - start.X + ActualWidth) * 0.5;
            double leftEllipseWidth = 2 * left;
            double rightEllipseWidth = 2 * (ActualWidth - right);
            double height = verticalPanelLeft.Y - start.Y;

            var vertex = DataContext as SubGraphVertex;
            switch (vertex.GeneratorSubType)
            {
                // HasChildren starts a chain, with a line from the centre down to the bottom edge.
                case GraphVertexGeneratorSubType.HasChildren:
                    //circle, never draw arrows
                    drawingContext.DrawEllipse(generatorBrush, null, new Point(left, height), 0.2 * leftEllipseWidth, 0.2 * leftEllipseWidth);

                    //vertical line
                    DrawVerticalLine(drawingContext, generatorBrush, left, height, ActualHeight - height);

                    break;
                // Child runs the line through the whole item and branches toward the panel; with
                // left = 20 the branch covers 19 to 37 and the arrow spans 32 to its tip at 40, on
                // the panel edge.
                case GraphVertexGeneratorSubType.Child:
                    //vertical line
                    DrawVerticalLine(drawingContext, generatorBrush, left, 0, ActualHeight);

                    //horizontal line
                    DrawHorizontalLine(drawingContext, generatorBrush, left, height, 0.5 * leftEllipseWidth - 3);

                    //arrow
                    DrawArrow(drawingContext, generatorBrush, .5 * leftEllipseWidth + left - 8, 8, height);

                    break;
                // SubChild only continues the line past this item.
                case GraphVertexGeneratorSubType.SubChild:
                    DrawVerticalLine(drawingContext, generatorBrush, left, 0, ActualHeight);
                    break;
                // LastChild ends the chain: the line stops at the centre where the branch turns.
                case GraphVertexGeneratorSubType.LastChild:
                    //vertical line
                    DrawVerticalLine(drawingContext, generatorBrush, left, 0, height);

                    //horizontal line
                    DrawHorizontalLine(drawingContext, generatorBrush, left, height, 0.5 * leftEllipseWidth - 3);

                    //arrow
                    DrawArrow(drawingContext, generatorBrush, .5 * leftEllipseWidth + left - 8, 8, height);

                    break;
                case GraphVertexGeneratorSubType.None:
                    break;
            }

            switch (vertex.OutputSubType)
            {
                case GraphVertexOutputSubType.HasChildren:
                    //circle, never draw arrows
                    drawingContext.DrawEllipse(outputDependentBrush, null, new Point(right, height), .2 * rightEllipseWidth, .2 * rightEllipseWidth);

                    //vertical line
                    DrawVerticalLine(drawingContext, outputDependentBrush, right, height, ActualHeight - height);
                    break;
                // Mirrored: negative widths make the branch and arrow extend leftward; with right
                // = 280 and the panel ending at 260, the branch covers 262 to 280 and the arrow
                // runs from 268 to its tip at 260.
                case GraphVertexOutputSubType.Child:
                    //vertical line
                    DrawVerticalLine(drawingContext, outputDependentBrush, right, 0, ActualHeight);

                    //horizontal line
                    DrawHorizontalLine(drawingContext, outputDependentBrush, right, height, -(.5 * rightEllipseWidth - 3));

                    //arrow
                    DrawArrow(drawingContext, outputDependentBrush, right - (.5 * rightEllipseWidth - 8), -8, height);
                    break;
                case GraphVertexOutputSubType.LastChild:
                    //vertical line
                    DrawVerticalLine(drawingContext, outputDependentBrush, right, 0, height);

                    //horizontal line
                    DrawHorizontalLine(drawingContext, outputDependentBrush, right, height, -(.5 * rightEllipseWidth - 3));

                    //arrow
                    DrawArrow(drawingContext, outputDependentBrush, right - (.5 * rightEllipseWidth - 8), -8, height);
                    break;
                case GraphVertexOutputSubType.None:
                    break;
            }
        }

        /// <summary>
        /// Draws a 2-px bar centred on y, starting one pixel left of x so it meets the vertical
        /// line; a negative width is flipped to extend left, since Rect rejects negative sizes.
        /// </summary>
        private void DrawHorizontalLine(DrawingContext drawingContext, Brush brush, double x, double y, double width)
        {
            if (width < 0)
            {
                width = -width;
                x -= width;
            }
            drawingContext.DrawRectangle(brush, null, new Rect(x-1, y-1, width+1, 2));
        }

        private void DrawVerticalLine(DrawingContext drawingContext, Brush brush, double x, double y, double height)
        {
            drawingContext.DrawRectangle(brush, null, new Rect(x-1, y, 2, height));
        }

        /// <summary>
        /// Filled triangle 6 px tall centred on y, base at x and tip at x + width; negative width
        /// points it left.
        /// </summary>
        private void DrawArrow(DrawingContext drawingContext, Brush brush, double x, double width, double y)
        {
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                //triangle
                context.BeginFigure(new Point(x, y-3), true, true);
                context.LineTo(new Point(x + width, y), false, false);
                context.LineTo(new Point(x, y+3), false, false);
            }
            drawingContext.DrawGeometry(brush, null, geometry);
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);

            SubGraphVertex svertex = DataContext as SubGraphVertex;

            // Nothing happens unless the item sits inside a RelationsControl.
            var relationsControl = TreeExtensions.Ancestors<RelationsControl>(this).FirstOrDefault();
            if (relationsControl != null)
            {
                // Rebuilds the area from its start row and column only, keeping Range in step
                // before the control switches cells.
                svertex.Area = new Area(svertex.Area.StartRow, svertex.Area.StartCol);
                svertex.Range = svertex.Area.ToString();
                relationsControl.ChangeCurrentCell(svertex, null);
            }
        }
    }
}
