/*
 * Lays out cells left to right in a fixed-size panel, wrapping to a new line when the next cell
 * would pass the panel width. It also maps between positions, cell indexes and cells.
 * CalculateCellsPerLine must run after panelSize is set and the cells have been measured. It
 * rebuilds cellPosition, which every lookup reads. Requests that fall outside the laid-out cells
 * fall back to the panel's size or bottom-right corner. CreateTransform builds a
 * scale-then-translate group, and CreateTransition animates an element's render transform of that
 * exact shape toward a new location at full scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PrilaNex.net
{
    internal sealed class FluidLayoutManager
    {
        /// <summary>
        /// Bounds used for wrapping, for clamping cell sizes and as the fallback result.
        /// </summary>
        public Size panelSize;
        /// <summary>
        /// One entry per laid-out cell, in the same order as the cells passed to
        /// CalculateCellsPerLine.
        /// </summary>
        public List<CellPoint> cellPosition;

        internal int GetIndexFromCell(CellPoint point)
        {
            int indexValue = -1;
            if (point.X >= 0 && point.Y >= 0)
            {
                // Requires an exact match of the top-left corner; there is no tolerance.
                indexValue = cellPosition.FindIndex(p => (p.X == point.X && p.Y == point.Y));
            }
            return indexValue;
        }

        internal int GetIndexFromPoint(Point p)
        {
            // Picks the last cell whose top-left corner lies strictly above and left of p. For
            // cells at (0,0), (50,0) and (0,20), the point (60,10) gives index 1.
            int indexValue = cellPosition.FindLastIndex(c => ((p.X > c.X) && (p.Y > c.Y)));
            if (indexValue != -1)
                return indexValue;
            // Fallbacks: first the first cell left of p, then the first cell above it, and finally
            // -1.
            indexValue = cellPosition.FindIndex(c => ((p.X > c.X)));
            if (indexValue != -1)
                return indexValue;
            indexValue = cellPosition.FindIndex(c => ((p.Y > c.Y)));
            return indexValue;
        }


        internal CellPoint GetCellFromIndex(int index)
        {
            // A negative index yields a default CellPoint covering the whole panel; an index past
            // the end throws from the list indexer.
            if (index >= 0)
                return cellPosition[index];
            else
                return new CellPoint(panelSize);
        }

        internal CellPoint GetCellFromPoint(Point p)
        {
            int indexValue = GetIndexFromPoint(p);
            if (indexValue != -1)
            {
                return GetCellFromIndex(indexValue);
            }
            return new CellPoint(panelSize);
        }

        internal Point GetPointFromCell(CellPoint point)
        {
            if (point.X >= 0 && point.Y >= 0)
            {
                int indexValue = GetIndexFromCell(point);
                // An unknown cell gives index -1, which returns the panel's bottom-right corner,
                // the same as a negative cell.
                return GetPointFromIndex(indexValue);
            }
            else
            {
                return new Point(panelSize.Width, panelSize.Height);
            }
        }

        internal Point GetPointFromIndex(int index)
        {
            if (index >= 0)
            {
                CellPoint cell = GetCellFromIndex(index);
                return new Point(cell.X, cell.Y);
            }
            else
            {
                return new Point(panelSize.Width, panelSize.Height);
            }
        }

        internal TransformGroup CreateTransform(double transX, double transY, double scaleX, double scaleY, double rotAngle = 0.0)
        {
            TranslateTransform translate = new TranslateTransform();
            translate.X = transX;
            translate.Y = transY;

            ScaleTransform scale = new ScaleTransform();
            scale.ScaleX = scaleX;
            scale.ScaleY = scaleY;

            TransformGroup transform = new TransformGroup();
            // Scale must be child 0 and translate child 1, because CreateTransition's property
            // paths address them by those positions. The translation is applied after the scale,
            // so it is not scaled.
            transform.Children.Add(scale);
            transform.Children.Add(translate);
            return transform;
        }



        internal System.Windows.Media.Animation.Storyboard CreateTransition(UIElement element, System.Windows.Point newLocation, TimeSpan period, EasingFunctionBase easing)
        {
            System.Windows.Duration dt = new System.Windows.Duration(period);

            // No From value is set, so each animation starts from the property's current value.
            DoubleAnimation horizontalTrans = new DoubleAnimation();
            horizontalTrans.To = newLocation.X;
            horizontalTrans.Duration = dt;
            if (easing != null)
            {
                horizontalTrans.EasingFunction = easing;
            }
            Storyboard.SetTarget(horizontalTrans, element);
            // Only works when the element's RenderTransform is a TransformGroup shaped like
            // CreateTransform's output; otherwise the path can't be resolved.
            Storyboard.SetTargetProperty(horizontalTrans, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)"));

            DoubleAnimation verticalTrans = new DoubleAnimation();
            verticalTrans.To = newLocation.Y;
            verticalTrans.Duration = dt;
            if (easing != null)
            {
                verticalTrans.EasingFunction = easing;
            }
            Storyboard.SetTarget(verticalTrans, element);
            Storyboard.SetTargetProperty(verticalTrans, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)"));

            // Scale is animated back to 1, so a shrunk or enlarged element ends at its natural
            // size.
            DoubleAnimation scalex = new DoubleAnimation();
            scalex.To = 1.0;
            scalex.Duration = dt;
            if (easing != null)
            {
                scalex.EasingFunction = easing;
            }
            Storyboard.SetTarget(scalex, element);
            Storyboard.SetTargetProperty(scalex, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));

            DoubleAnimation scaley = new DoubleAnimation();
            scaley.To = 1.0;
            scaley.Duration = dt;
            if (easing != null)
            {
                scaley.EasingFunction = easing;
            }
            Storyboard.SetTarget(scaley, element);
            Storyboard.SetTargetProperty(scaley, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));

            Storyboard board = new Storyboard();
            board.Duration = dt;
            board.Children.Add(horizontalTrans);
            board.Children.Add(verticalTrans);
            board.Children.Add(scalex);
            board.Children.Add(scaley);
            return board;
        }

        internal Size GetArrangedSize(int childrenCount, Size finalSize)
        {
            // The size reaches the right and bottom edges of the furthest cells. Three 50x20
            // cells on one row report a size of 150x20.
            if (!(cellPosition == null || (cellPosition.Count == 0 || childrenCount == 0)))
            {
                // Falls back to finalSize when nothing has been laid out or there are no children.
                double totalWidth = 0;
                double totalHeight = 0;
                foreach (var cellp in cellPosition)
                {
                    totalWidth = Math.Max(totalWidth, cellp.X + cellp.CellSize.Width);
                    totalHeight = Math.Max(totalHeight, cellp.Y + cellp.CellSize.Height);
                }
                return new Size(totalWidth, totalHeight);
            }
            else {
                return finalSize;
            }
        }

        public void CalculateCellsPerLine(List<UIElement> cells)
        {
            int row = 0;
            double currentX = 0;
            double currentY = 0;
            double greatestHeightInRow = 0;
            cellPosition = new List<CellPoint>();

            for (int i = 0; i < cells.Count; i++)
            {
                UIElement cell = cells[i];
                // The cast assumes every cell is a FrameworkElement. DesiredSize is only
                // meaningful after the cell has been measured.
                double sizex = (cell as FrameworkElement).DesiredSize.Width;
                double sizey = (cell as FrameworkElement).DesiredSize.Height;

                // Clamping keeps an oversized cell inside the panel, so the first cell never
                // wraps, because 0 + sizex never exceeds the width.
                if (sizex > panelSize.Width)
                {
                    sizex = panelSize.Width;
                }

                if (sizey > panelSize.Height)
                {
                    sizey = panelSize.Height;
                }

                // Wrapping example with width 100 and cells of 60x20, 50x30 and 40x10. The first
                // goes at (0,0). The second would reach 110, so it wraps to (0,20). The third fits
                // at (50,20) on row 1.
                if (currentX + sizex > panelSize.Width)
                {
                    currentX = 0;
                    currentY += greatestHeightInRow;
                    // The new line's height starts from the cell that caused the wrap.
                    greatestHeightInRow = sizey;
                    row += 1;
                }

                cellPosition.Add(new CellPoint(panelSize) { X = currentX, Y = currentY, CellSize = new Size(sizex, sizey), row = row });
                greatestHeightInRow = Math.Max(greatestHeightInRow, sizey);
                currentX += sizex;
            }
        }


    }

    public class CellPoint
    {
        public double X;
        public double Y;
        public int row;
        public Size CellSize;
        /// <summary>
        /// The default value sits at the origin with row -1 and the whole panel as its size. It is
        /// returned for lookups that hit no laid-out cell.
        /// </summary>
        public CellPoint(Size panelSize)
        {
            X = 0;
            Y = 0;
            row = -1;
            CellSize = panelSize;
        }
    }
}
