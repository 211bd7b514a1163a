/*
 * Displays a page image in a Border that pans on left-drag, zooms on the wheel and resets on
 * right-click. Overlay shapes on a named canvas are kept in image pixels and drawn at pixel ×
 * scale + translate. Each pan, zoom or reset maps every Rectangle and Line back through the old
 * transform and out through the new one. Static methods draw or remove named shapes for areas,
 * separators, header/footer lines and test matches through the last constructed instance in
 * ImgViewer. Mouse handlers turn drags into area selections, separator offsets or mask edits
 * written to the PdfSetupContext.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PrilaNex.net;
using PrilaNex.AppModel;


namespace PrilaNex.net
{
    /// <summary>
    /// The canvas and image are found by name ("canvasImage", "image") with FindName, so those
    /// names must be reachable from this Border's namescope. The static helpers return quietly when
    /// they are missing.
    /// </summary>
    class ImageViewer : Border
    {
        /// <summary>
        /// The UIElement last passed to Initialize. Every instance handler does nothing while it is
        /// null.
        /// </summary>
        private UIElement child;
        /// <summary>
        /// origin holds the translate offsets when a pan begins, and start holds the mouse-down
        /// position in viewer coordinates. end holds the latest pointer position during an area
        /// drag. LastPoint holds the previous point of a mask drag, so each move applies only the
        /// increment since then.
        /// </summary>
        private Point origin, start, LastPoint, end;
        /// <summary>
        /// start and end converted to whole image pixels by GetRelativePositions.
        /// </summary>
        private Point relativeStart, relativeEnd;
        /// <summary>
        /// Scratch outputs of GetRelativeRectanglePos: a rectangle's position and size in image
        /// pixels. Reset, MouseMoveEvents and MouseWheelEvents read them right after each call.
        /// </summary>
        double Left, Top, RectW, RectH;
        /// <summary>
        /// The part of an editable mask rectangle the pointer is over: its body, one of the four
        /// corners (upper/lower, left/right) or one of the four edges.
        /// </summary>
        private enum HitType
        {
            None, Body, UL, UR, LR, LL, L, R, T, B
        };

        /// <summary>
        /// Set by SetHitType on a mask mouse-down or hover, and read by the resize switch in
        /// Rect_MouseMove. MouseMoveEvents puts it back to None on every move.
        /// </summary>
        HitType MouseHitType = HitType.None;
        /// <summary>
        /// True between a mouse-down that hit an editable mask rectangle and the next mouse-up on a
        /// rectangle.
        /// </summary>
        bool DragInProgress;
        /// <summary>
        /// Entry point for the static drawing helpers. It holds the last ImageViewer constructed,
        /// so with several instances only the newest receives overlays.
        /// </summary>
        public static ImageViewer ImgViewer { get; set; }
        public ImageViewer()
        {
            ImgViewer = this;
            
        }

        #region SubControls 
        /// <summary>
        /// Looked up by name on every access and cast directly: a missing element gives null and an
        /// element of another type throws InvalidCastException.
        /// </summary>
        Canvas canvas => (Canvas)FindName("canvasImage");
        System.Windows.Controls.Image Img => (System.Windows.Controls.Image)FindName("image");
        private Rectangle rectSelectArea { get; set; }

        /// <summary>
        /// The context of the current PDF Functionality Variables
        /// </summary>
        PdfSetupContext Context => (PdfSetupContext)(child as FrameworkElement).DataContext;

        /// <summary>
        /// The area currently being drawn. This is the first area flagged IsSelecting in the active
        /// mode's list (fixed or table), falling back to the mask areas when none is found there.
        /// It is null when nothing is flagged.
        /// </summary>
        private PdfSetupContext.SelectedAreas SelectedArea
        {
            get
            {
                PdfSetupContext.SelectedAreas SelectedArea = null;
                if (Context.IsFixedArea)
                {
                    SelectedArea = Context.FixedModeAreas.FirstOrDefault(i => i.IsSelecting == true);
                }
                else if (Context.IsTable)
                {
                    SelectedArea = Context.TableModeAreas.FirstOrDefault(i => i.IsSelecting == true);
                }
                // The fallback also runs when neither mode flag is set, so mask areas can be
                // selected in any mode.
                if (SelectedArea == null)
                {
                    SelectedArea = Context.MaskAreas.FirstOrDefault(i => i.IsSelecting == true);
                }
                return SelectedArea;
            }
        }

        /// <summary>
        /// Derived fresh on each read, so clearing IsSelecting on the area in MouseUpEvents ends
        /// the selecting state everywhere at once.
        /// </summary>
        private bool IsSelecting
        {
            get
            {
                return (SelectedArea != null);
            }
        }

        /// <summary>
        /// The separator being placed. Column separators are searched before the row separators, so
        /// a flagged column wins when both lists have one.
        /// </summary>
        private PdfSetupContext.Separator Separator
        {
            get
            {
                PdfSetupContext.Separator separator = Context.ColumnSeparators.FirstOrDefault(i => i.IsSelecting == true);
                if (separator == null)
                    separator = Context.RowSeparators.FirstOrDefault(i => i.IsSelecting == true);

                return separator;
            }
        }

        private bool SeparatorSelection
        { get { return (Separator != null); } }

        /// <summary>
        /// The canvas rectangle showing the context's table area, found by the same "rect"+index
        /// name that UpdateSelection and MouseDownEvents give it. It is null until the table area
        /// has been drawn.
        /// </summary>
        private Rectangle TableRectangle
        {
            get
            {
                int index = GetRectangleIndex(Context, Context.TableSelArea);
                var rectName = "rect" + index;
                return canvas.Descendants<Rectangle>().FirstOrDefault(r => r.Name == rectName);
            }
        }
        #endregion

        #region Draw Header or Footer Lines
        /// <summary>
        /// Draws a dashed horizontal line across the image's width at a header or footer boundary,
        /// replacing any line with the same "line"+index name. size is in image pixels from the top
        /// edge for a header and from the bottom edge for a footer. For example, height 1000, size
        /// 50, scale 1 and translate 0 give y = 50 for a header and y = 950 for a footer.
        /// </summary>
        public static void DrawLine(PdfSetupContext context, int size, int index, bool header = true)
        {
            if (ImgViewer == null)
                return;

            Canvas canvasImage = (Canvas)ImgViewer.FindName("canvasImage");
            if (canvasImage == null)
                return;

            System.Windows.Controls.Image image = (System.Windows.Controls.Image)ImgViewer.FindName("image");
            if (image == null)
                return;

            var rline = canvasImage.Descendants<Line>().FirstOrDefault(l => l.Name == ("line" + index));
            if (rline != null)
                canvasImage.Children.Remove(rline);

            // Width and height come from the context's ImageSource, rounded by Convert.ToInt32.
            // They are mapped through the same transforms as the overlays, so the line matches the
            // current zoom and pan.
            int width = Convert.ToInt32(context.ImageSource.Width);
            TranslateTransform translateTransform = GetTranslateTransform(image);
            ScaleTransform scaleTransform = GetScaleTransform(image);

            double xMax = (double)width * scaleTransform.ScaleX + translateTransform.X;
            double yCoord = header ? (double)size * scaleTransform.ScaleY + translateTransform.Y : ((double)Convert.ToInt32(context.ImageSource.Height) - (double)size) * scaleTransform.ScaleY + translateTransform.Y;

            Line line = new Line()
            {
                Name = "line" + index,
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                X1 = translateTransform.X,
                Y1 = yCoord,
                X2 = xMax,
                Y2 = yCoord,
                StrokeDashArray = new DoubleCollection() { 5 }
            };

            canvasImage.Children.Add(line);
        }

        /// <summary>
        /// Removes the line named "line"+index if it is on the canvas; nothing happens when no such
        /// line exists.
        /// </summary>
        public static void ClearLine(PdfSetupContext context, int index)
        {
            if (ImgViewer == null)
                return;

            Canvas canvasImage = (Canvas)ImgViewer.FindName("canvasImage");
            if (canvasImage == null)
                return;

            string rectName = "line" + index;

            var rline = canvasImage.Descendants<Line>().FirstOrDefault(l => l.Name == (rectName));
            if (rline != null)
                canvasImage.Children.Remove(rline);
        }
        #endregion

        #region Draw Rectangles
        #region Selection Utils

        /// <summary>
        /// Maps an area to the 1-based number used in its "rect" name, with the active mode's areas
        /// first and mask areas numbered after them. For example, in fixed mode with 3 fixed areas,
        /// the mask at index 1 gets 1 + 3 = 4 and therefore the name "rect5".
        /// </summary>
        private static int GetRectangleIndex(PdfSetupContext context, PdfSetupContext.SelectedAreas SelectedArea)
        {
            int i = 0;
            if (context.IsFixedArea)
            {
                i = context.FixedModeAreas.IndexOf(SelectedArea);
                // IndexOf returns -1 when the area is not in the mode list; the code then looks it
                // up among the mask areas.
                if (i == -1)
                {
                    i = context.MaskAreas.IndexOf(SelectedArea);
                    i = i + context.FixedModeAreas.Count;
                }
            }
            // This check is not an else branch, so if both mode flags are set the table result
            // replaces the fixed one. With neither flag set, i stays 0 and every area maps to 1.
            if (context.IsTable)
            {
                i = context.TableModeAreas.IndexOf(SelectedArea);
                if (i == -1)
                {
                    i = context.MaskAreas.IndexOf(SelectedArea);
                    i = i + context.TableModeAreas.Count;
                }
            }
            return i + 1;
        }

        /// <summary>
        /// Classifies an area for styling. In fixed mode only the first fixed area counts as the
        /// start area, and none is an end or table area. Otherwise the area is compared by
        /// reference with StartSelArea, EndSelArea and TableSelArea in that order, so at most one
        /// flag ends up true.
        /// </summary>
        private static void GetAreaType(PdfSetupContext context, PdfSetupContext.SelectedAreas SelectedArea, out bool isStartArea, out bool isEndArea, out bool isTableArea)
        {
            isStartArea = false;
            isEndArea = false;
            isTableArea = false;
            if (context.IsFixedArea)
            {
                isStartArea = (context.FixedModeAreas.FirstOrDefault() == SelectedArea) ? true : false;
            }
            else
            {
                isStartArea = (context.StartSelArea == SelectedArea) ? true : false;
                if (!isStartArea)
                {
                    isEndArea = (context.EndSelArea == SelectedArea) ? true : false;
                    if (!isEndArea)
                    {
                        isTableArea = (context.TableSelArea == SelectedArea);
                    }
                }
            }
        }

        /// <summary>
        /// With an area, removes its "rect" shape. With only a separator, removes its "col"+n or
        /// "row1" shape. With neither, clears the overlays. modifyNames renumbers the remaining
        /// shapes of that prefix so later numbers close the gap left by the removed one.
        /// </summary>
        public static void ClearSelection(PdfSetupContext context, PdfSetupContext.SelectedAreas area = null,
            PdfSetupContext.Separator separator = null, bool modifyNames = false)
        {
            string rectName;
            if (ImgViewer == null)
                return;

            Canvas canvasImage = (Canvas)ImgViewer.FindName("canvasImage");
            if (canvasImage == null)
                return;

            if (area != null || separator != null)
            {
                if (area != null)
                {
                    int index = GetRectangleIndex(context, area);
                    rectName = "rect" + index.ToString();
                    var rect = canvasImage.Descendants<Rectangle>().FirstOrDefault(r => r.Name == rectName);
                    if (rect != null)
                    {
                        canvasImage.Children.Remove(rect);
                        if (modifyNames)
                            ModifyRectNames(canvasImage, "rect", index);
                    }
                }
                else
                {
                    // The row separator shape is named "row1" in every case. Column shapes are
                    // numbered by their 1-based position in ColumnSeparators.
                    int index = context.ColumnSeparators.IndexOf(separator) + 1;
                    rectName = (separator.IsRowSep ? "row1" : ("col" + index.ToString()));
                    var rect = canvasImage.Descendants<Rectangle>().FirstOrDefault(r => r.Name == rectName);
                    if (rect != null)
                    {
                        canvasImage.Children.Remove(rect);
                        if (!separator.IsRowSep && modifyNames)
                            ModifyRectNames(canvasImage, "col", index);
                    }
                }
            }
            else
            {
                // Removes as many children as there are rectangles and lines, starting at index 1,
                // so the canvas child at index 0 stays. This depends on the overlays being the
                // children that follow it.
                int count = canvasImage.Descendants<Rectangle>().Count() + canvasImage.Descendants<Line>().Count();
                canvasImage.Children.RemoveRange(1, count);
            }
        }

        /// <summary>
        /// Renames shapes whose name starts with the prefix, in enumeration order, to
        /// prefix+counter from the given index on. For example, after "rect3" is removed, rect1,
        /// rect2, rect4 and rect5 enumerated in that order become rect1, rect2, rect3 and rect4.
        /// </summary>
        private static void ModifyRectNames(Canvas imgCanvas, String start, int index)
        {
            IEnumerable<Rectangle> rects = imgCanvas.Descendants<Rectangle>().Where(r => r.Name.StartsWith(start));
            int counter = 0;
            foreach (Rectangle rect in rects)
            {
                counter++;
                if (counter >= index)
                    rect.Name = start + counter.ToString();
            }
        }
        #endregion
        #region Update Rect Selections
        /// <summary>
        /// Redraws one selected area from its stored string fields. It removes the old "rect"
        /// shape, builds a dashed rectangle styled by GetAreaType, places it by mapping image
        /// coordinates through the current transforms, then shows or hides it per ViewSelection.
        /// Start areas are green and end areas red, and start, end and table areas get a 2-unit
        /// stroke.
        /// </summary>
        public static void UpdateSelection(PdfSetupContext context, PdfSetupContext.SelectedAreas area)
        {
            if (ImgViewer == null)
                return;

            Canvas canvasImage = (Canvas)ImgViewer.FindName("canvasImage");
            if (canvasImage == null)
                return;

            int index = GetRectangleIndex(context, area);
            var rectName = "rect" + index;
            var rect = canvasImage.Descendants<Rectangle>().FirstOrDefault(r => r.Name == rectName);
            if (rect != null)
                canvasImage.Children.Remove(rect);


            bool isStartArea, isEndArea, isTableArea;
            GetAreaType(context, area, out isStartArea, out isEndArea, out isTableArea);

            rect = new Rectangle()
            {
                Name = rectName,
                Stroke = (isStartArea ? Brushes.Green : (isEndArea ? Brushes.Red : Brushes.Black)),
                StrokeThickness = (isStartArea || isEndArea || isTableArea ? 2 : 1),
                StrokeDashArray = new DoubleCollection() { 5 }
            };
            // Areas that are neither start, end nor table areas get a translucent fill and the
            // viewer's mouse handlers. Clicks, moves and wheel turns on them then pass through
            // Rect_MouseDown, Rect_MouseMove and the other rectangle handlers.
            if (!(isStartArea || isEndArea || isTableArea))
            {
                var bgrBrush = new SolidColorBrush(Colors.LightBlue) { Opacity = 0.5 };
                rect.Fill = bgrBrush;
                rect.MouseDown += new MouseButtonEventHandler(ImgViewer.Rect_MouseDown);
                rect.MouseUp += new MouseButtonEventHandler(ImgViewer.Rect_MouseUp);
                rect.MouseMove += new MouseEventHandler(ImgViewer.Rect_MouseMove);
                rect.MouseWheel += new MouseWheelEventHandler(ImgViewer.Rect_MouseWheel);
                rect.PreviewMouseRightButtonDown += new MouseButtonEventHandler(ImgViewer.Rect_PreviewMouseRightButtonDown);
            }

            // A field that does not parse as an integer ends the method here, after the old shape
            // was already removed. The area is then left without a shape.
            int xStart;
            if (!Int32.TryParse(area.XStart, out xStart))
                return;
            int yStart;
            if (!Int32.TryParse(area.YStart, out yStart))
                return;
            int selWidth;
            if (!Int32.TryParse(area.SelectionWidth, out selWidth))
                return;
            int selHeight;
            if (!Int32.TryParse(area.SelectionHeight, out selHeight))
                return;


            System.Windows.Controls.Image image = (System.Windows.Controls.Image)ImgViewer.FindName("image");
            if (image == null)
                return;

            TranslateTransform translateTransform = GetTranslateTransform(image);
            ScaleTransform scaleTransform = GetScaleTransform(image);

            // Image-to-canvas mapping. For example, XStart 100 with ScaleX 1.4 and translate X 20
            // gives left 160, and a width of 50 becomes 70.
            double x = (xStart * scaleTransform.ScaleX) + translateTransform.X;
            double y = (yStart * scaleTransform.ScaleY) + translateTransform.Y;
            double width = selWidth * scaleTransform.ScaleX;
            double height = selHeight * scaleTransform.ScaleY;

            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            canvasImage.Children.Add(rect);

            rect.Width = width;
            rect.Height = height;

            // Hidden keeps the rectangle on the canvas, so name lookups and the pan and zoom loops
            // still find and move it.
            if (area.ViewSelection)
                rect.Visibility = Visibility.Visible;
            else
                rect.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Redraws a separator as a thin band across the table area's shape. Offset and Size are
        /// image pixels: rows measure down from the table's top, columns across from its left edge,
        /// and the band is centred on the offset. Nothing is drawn if the numbers don't parse, the
        /// image is missing or the table shape is not on the canvas yet.
        /// </summary>
        public static void UpdateSeparator(PdfSetupContext context, PdfSetupContext.Separator separator)
        {
            if (ImgViewer == null)
                return;

            Canvas canvasImage = (Canvas)ImgViewer.FindName("canvasImage");
            if (canvasImage == null)
                return;

            // This name must match the one MouseDownEvents and ClearSelection use for the same
            // separator, or the old shape is not replaced.
            var rectName = separator.IsRowSep ? "row1" : "col" + (context.ColumnSeparators.IndexOf(separator) + 1);
            var rect = canvasImage.Descendants<Rectangle>().FirstOrDefault(r => r.Name == rectName);
            if (rect != null)
                canvasImage.Children.Remove(rect);

            rect = new Rectangle()
            {
                Name = rectName,
                Stroke = (separator.IsRowSep ? Brushes.Purple : Brushes.Blue),
                StrokeThickness = 2
            };

            int offset;
            if (!int.TryParse(separator.Offset, out offset))
                return;
            int size;
            if (!int.TryParse(separator.Size, out size))
                return;

            System.Windows.Controls.Image image = (System.Windows.Controls.Image)ImgViewer.FindName("image");
            if (image == null)
                return;

            TranslateTransform translateTransform = GetTranslateTransform(image);
            ScaleTransform scaleTransform = GetScaleTransform(image);

            //Draw in Relation to Table Rect
            int tableNo = GetRectangleIndex(context, context.TableSelArea);
            Rectangle tableRect = canvasImage.Descendants<Rectangle>().FirstOrDefault(r => r.Name == ("rect" + tableNo));
            if (tableRect == null)
                return;

            double height, width;
            double tableYcoord = Canvas.GetTop(tableRect),
                   tableXcoord = Canvas.GetLeft(tableRect);
            // Row example: table top at canvas 120, translate Y 20 and ScaleY 2 give offsetAbs 50.
            // Offset 30 then puts the centre at (30 + 50) × 2 + 20 = 180, and Size 10 gives a
            // 20-unit band from 170 to 190 across the table's width.
            if (separator.IsRowSep)
            {
                double offsetAbs = (tableYcoord - translateTransform.Y) / scaleTransform.ScaleY;
                height = (offset + offsetAbs) * scaleTransform.ScaleY + translateTransform.Y;
                // In the row branch the variable named width holds the band's thickness and height
                // holds its centre line; the column branch swaps the two roles.
                width = size * scaleTransform.ScaleY;
                Canvas.SetLeft(rect, tableXcoord);
                Canvas.SetTop(rect, height - (width / 2));
                canvasImage.Children.Add(rect);
                rect.Width = tableRect.Width;
                rect.Height = width;
            }
            else
            {
                double offsetAbs = (tableXcoord - translateTransform.X) / scaleTransform.ScaleX;
                width = (offset + offsetAbs) * scaleTransform.ScaleX + translateTransform.X;
                height = size * scaleTransform.ScaleX;
                Canvas.SetLeft(rect, width - (height / 2));
                Canvas.SetTop(rect, tableYcoord);
                canvasImage.Children.Add(rect);
                rect.Width = height;
                rect.Height = tableRect.Height;
            }
            if (separator.ViewSelection)
                rect.Visibility = Visibility.Visible;
            else
                rect.Visibility = Visibility.Hidden;
        }
        #endregion

        #region Update Preview Selections
        /// <summary>
        /// Draws one test-match overlay from numeric image coordinates. Its name is areaType+index,
        /// prefixed with "unMatch" when edit is set. Mask rectangles named that way are the ones
        /// Rect_MouseDown, Rect_MouseMove and Rect_MouseUp let the user move and resize.
        /// </summary>
        public static void UpdateAreas(PdfSetupContext context, PdfSetupContext.Area area, int index, string areaType, bool edit = false)
        {
            if (ImgViewer == null)
                return;

            Canvas canvasImage = (Canvas)ImgViewer.FindName("canvasImage");
            if (canvasImage == null)
                return;

            // An areaType matching none of these keywords is drawn as a thin black dashed
            // rectangle with no fill and no handlers.
            bool isStartArea = StringUtils.EqualsI(areaType, "startArea");
            bool isEndArea = StringUtils.EqualsI(areaType, "endArea");
            bool isTableArea = StringUtils.EqualsI(areaType, "tableArea");
            bool isMaskArea = StringUtils.EqualsI(areaType, "maskStartArea") || StringUtils.EqualsI(areaType, "maskEndArea");

            var rectName = (edit ? "unMatch" : "") + areaType + index;
            var rect = canvasImage.Descendants<Rectangle>().FirstOrDefault(r => r.Name == rectName);
            if (rect != null)
                canvasImage.Children.Remove(rect);

            rect = new Rectangle()
            {
                Name = rectName,
                Stroke = (isStartArea ? Brushes.Green : (isEndArea ? Brushes.Red : Brushes.Black)),
                StrokeThickness = (isStartArea || isEndArea || isTableArea ? 2 : 1),
                StrokeDashArray = new DoubleCollection() { 5 }
            };
            // Only mask areas are filled and wired to the mouse handlers, so only they can be
            // grabbed for editing.
            if (isMaskArea)
            {
                var bgrBrush = new SolidColorBrush(Colors.LightBlue) { Opacity = 0.5 };
                rect.Fill = bgrBrush;
                rect.MouseDown += new MouseButtonEventHandler(ImgViewer.Rect_MouseDown);
                rect.MouseUp += new MouseButtonEventHandler(ImgViewer.Rect_MouseUp);
                rect.MouseMove += new MouseEventHandler(ImgViewer.Rect_MouseMove);
                rect.MouseWheel += new MouseWheelEventHandler(ImgViewer.Rect_MouseWheel);
                rect.PreviewMouseRightButtonDown += new MouseButtonEventHandler(ImgViewer.Rect_PreviewMouseRightButtonDown);
            }

            System.Windows.Controls.Image image = (System.Windows.Controls.Image)ImgViewer.FindName("image");
            if (image == null)
                return;

            TranslateTransform translateTransform = GetTranslateTransform(image);
            ScaleTransform scaleTransform = GetScaleTransform(image);

            double x = (area.X * scaleTransform.ScaleX) + translateTransform.X;
            double y = (area.Y * scaleTransform.ScaleY) + translateTransform.Y;
            double width = area.Width * scaleTransform.ScaleX;
            double height = area.Height * scaleTransform.ScaleY;

            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            canvasImage.Children.Add(rect);

            rect.Width = width;
            rect.Height = height;
        }

        /// <summary>
        /// Draws a test separator band for a table area given in image coordinates. A row band
        /// spans the table's width at tableArea.Y + Offset, and a column band spans its height at
        /// tableArea.X + Offset, each Size image pixels thick.
        /// </summary>
        public static void UpdateTestSeparators(PdfSetupContext context, PdfSetupContext.Area tableArea, PdfSetupContext.SeparatorParams separator, int index, bool isRowSep = false, bool edit = false)
        {
            if (ImgViewer == null)
                return;

            Canvas canvasImage = (Canvas)ImgViewer.FindName("canvasImage");
            if (canvasImage == null)
                return;

            var rectName = isRowSep ? "rowSeparator" + index : "colSeparator" + index;
            var rect = canvasImage.Descendants<Rectangle>().FirstOrDefault(r => r.Name == rectName);
            if (rect != null)
                canvasImage.Children.Remove(rect);

            rect = new Rectangle()
            {
                Name = rectName,
                Stroke = isRowSep ? Brushes.Purple : Brushes.Blue,
                StrokeThickness = 2
            };

            System.Windows.Controls.Image image = (System.Windows.Controls.Image)ImgViewer.FindName("image");
            if (image == null)
                return;

            TranslateTransform translateTransform = GetTranslateTransform(image);
            ScaleTransform scaleTransform = GetScaleTransform(image);

            // The band is shifted back by half of the scaled thickness so it is centred on the
            // offset.
            double scaledThickness = isRowSep ? separator.Size * scaleTransform.ScaleY : separator.Size * scaleTransform.ScaleX;
            // Example for a column: tableArea.X 200, Offset 40, Size 6, ScaleX 1.5 and translate X
            // 10 give a thickness of 9. The left edge is then 240 × 1.5 + 10 − 4.5 = 365.5.
            double x = isRowSep ? (tableArea.X * scaleTransform.ScaleX) + translateTransform.X :
                                  ((tableArea.X + separator.Offset) * scaleTransform.ScaleX) + translateTransform.X - (scaledThickness / 2);
            double y = isRowSep ? ((tableArea.Y + separator.Offset) * scaleTransform.ScaleY) + translateTransform.Y - (scaledThickness / 2) :
                                  (tableArea.Y * scaleTransform.ScaleY) + translateTransform.Y;
            double width = isRowSep ? tableArea.Width * scaleTransform.ScaleX : scaledThickness;
            double height = isRowSep ? scaledThickness : tableArea.Height * scaleTransform.ScaleY;


            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            canvasImage.Children.Add(rect);

            rect.Width = width;
            rect.Height = height;
        }

        /// <summary>
        /// Removes test overlays by name substring. This also catches the "unMatch"-prefixed names
        /// from UpdateAreas, since "unMatchstartArea1" contains "startArea". ToList fixes the set
        /// first, so removing children does not change the sequence being enumerated.
        /// </summary>
        public static void ClearTestRegions(PdfSetupContext context)
        {
            if (ImgViewer == null)
                return;

            Canvas canvasImage = (Canvas)ImgViewer.FindName("canvasImage");
            if (canvasImage == null)
                return;

            foreach (Rectangle rect in canvasImage.Descendants<Rectangle>().Where(r => r.Name.Contains("startArea") || r.Name.Contains("endArea") || r.Name.Contains("maskStartArea") || r.Name.Contains("maskEndArea") 
                                                                                    || r.Name.Contains("tableArea") || r.Name.Contains("rowSeparator")  || r.Name.Contains("colSeparator")).ToList())
            {
                canvasImage.Children.Remove(rect);
            }
        }
        #endregion
        #endregion

        #region Util
        /// <summary>
        /// The element's RenderTransform must be a TransformGroup holding a TranslateTransform, as
        /// Initialize builds for the child. Otherwise the cast throws, or First throws
        /// InvalidOperationException.
        /// </summary>
        private static TranslateTransform GetTranslateTransform(UIElement element)
        {
            return (TranslateTransform)((TransformGroup)element.RenderTransform)
              .Children.First(tr => tr is TranslateTransform);
        }

        /// <summary>
        /// The same precondition as GetTranslateTransform, here for the ScaleTransform.
        /// </summary>
        private static ScaleTransform GetScaleTransform(UIElement element)
        {
            return (ScaleTransform)((TransformGroup)element.RenderTransform)
              .Children.First(tr => tr is ScaleTransform);
        }
        #endregion

        #region ImageViewer

        /// <summary>
        /// Setting a different non-null child first installs transforms and handlers through
        /// Initialize. Setting null or the same element skips that step.
        /// </summary>
        public override UIElement Child
        {
            get
            {
                return base.Child;
            }
            set
            {
                if (value != null && value != this.Child)
                    this.Initialize(value);
                base.Child = value;
            }
        }

        /// <summary>
        /// Gives the element a scale-then-translate group, so a point p is drawn at p × scale +
        /// translate, the mapping every conversion here assumes. The (0,0) origin anchors scaling
        /// at the top-left corner. Handlers go on the viewer itself, so drags, wheel turns and
        /// moves anywhere inside it arrive here, and a right-click resets the view.
        /// </summary>
        public void Initialize(UIElement element)
        {
            this.child = element;
            if (child != null)
            {
                TransformGroup group = new TransformGroup();
                ScaleTransform st = new ScaleTransform();
                group.Children.Add(st);
                TranslateTransform tt = new TranslateTransform();
                group.Children.Add(tt);
                child.RenderTransform = group;
                child.RenderTransformOrigin = new Point(0.0, 0.0);
                this.MouseWheel += new MouseWheelEventHandler(Child_MouseWheel);
                this.MouseLeftButtonDown += new MouseButtonEventHandler(Child_MouseLeftButtonDown);
                this.MouseLeftButtonUp += new MouseButtonEventHandler(Child_MouseLeftButtonUp);
                this.MouseMove += new MouseEventHandler(Child_MouseMove);
                this.PreviewMouseRightButtonDown += new MouseButtonEventHandler(Child_PreviewMouseRightButtonDown);
            }
        }

        /// <summary>
        /// Converts a viewer point to image coordinates, rounded to two decimals; GetAbsPoint is
        /// the inverse. For example, (160, 80) with scale 2 and translate (20, 0) gives (70, 40).
        /// </summary>
        private Point GetRelPoint(Point p)
        {
            TranslateTransform translateTransform = GetTranslateTransform(Img);
            ScaleTransform scaleTransform = GetScaleTransform(Img);
            var x = Math.Round((p.X - translateTransform.X) / scaleTransform.ScaleX,2);
            var y = Math.Round((p.Y - translateTransform.Y) / scaleTransform.ScaleY,2);
            return new Point(x, y);
        }
        private Point GetAbsPoint(Point p)
        {
            TranslateTransform translateTransform = GetTranslateTransform(Img);
            ScaleTransform scaleTransform = GetScaleTransform(Img);
            var x = Math.Round(p.X * scaleTransform.ScaleX + translateTransform.X, 2);
            var y = Math.Round(p.Y * scaleTransform.ScaleY + translateTransform.Y, 2);
            return new Point(x, y);
        }

        /// <summary>
        /// Converts the drag's start and end to whole image pixels in relativeStart and
        /// relativeEnd. end is the value last stored by MouseMoveEvents.
        /// </summary>
        private void GetRelativePositions()
        {
            TranslateTransform translateTransform = GetTranslateTransform(Img);
            ScaleTransform scaleTransform = GetScaleTransform(Img);

            int startX = Convert.ToInt32((start.X - translateTransform.X) / scaleTransform.ScaleX);
            int startY = Convert.ToInt32((start.Y - translateTransform.Y) / scaleTransform.ScaleY);
            int EndX = Convert.ToInt32((end.X - translateTransform.X) / scaleTransform.ScaleX);
            int EndY = Convert.ToInt32((end.Y - translateTransform.Y) / scaleTransform.ScaleY);

            relativeStart = new Point(startX, startY);
            relativeEnd = new Point(EndX, EndY);
        }

        /// <summary>
        /// Returns the table shape's canvas top for a row separator and its canvas left for a
        /// column separator.
        /// </summary>
        private static double GetPreviousReference(PdfSetupContext context, PdfSetupContext.Separator separator, Rectangle TableRectangle)
        {
            return separator.IsRowSep ? Canvas.GetTop(TableRectangle) : Canvas.GetLeft(TableRectangle);
        }

        /// <summary>
        /// Offset of an image coordinate from the table's edge along the separator's axis. For
        /// example, table canvas left 120, translate X 20 and ScaleX 2 put the edge at image x 50,
        /// so a click at image x 80 gives offset 30.
        /// </summary>
        private void GetOffset(int coordinate, out int offset)
        {
            TranslateTransform translateTransform = GetTranslateTransform(Img);
            ScaleTransform scaleTransform = GetScaleTransform(Img);

            double previousRefAbs = GetPreviousReference(Context, Separator, TableRectangle);
            if (Separator.IsRowSep)
            {
                int previousReference = Convert.ToInt32((previousRefAbs - translateTransform.Y) / scaleTransform.ScaleY);
                offset = coordinate - previousReference;
            }
            else
            {
                int previousReference = Convert.ToInt32((previousRefAbs - translateTransform.X) / scaleTransform.ScaleX);
                offset = coordinate - previousReference;
            }
        }

        /// <summary>
        /// Inverse of the overlay mapping using the transform values passed in, which are the ones
        /// from before a pan, zoom or reset changes them. Results go to Left, Top, RectW and RectH,
        /// rounded to two decimals.
        /// </summary>
        public void GetRelativeRectanglePos(Rectangle rectangle, double scaleX, double scaleY, double ttX, double ttY)
        {
            double leftAbs = Canvas.GetLeft(rectangle);
            double topAbs = Canvas.GetTop(rectangle);
            double widthAbs = rectangle.Width;
            double heightAbs = rectangle.Height;

            Left = Math.Round((leftAbs - ttX) / scaleX, 2);
            Top = Math.Round((topAbs - ttY) / scaleY, 2);
            RectW = Math.Round(widthAbs / scaleX, 2);
            RectH = Math.Round(heightAbs / scaleY, 2);
        }

        /// <summary>
        /// Returns to scale 1 with no translation. Because the new mapping is the identity, each
        /// rectangle's image-space values from the old transform become its new canvas values
        /// directly.
        /// </summary>
        public void Reset()
        {
            if (child != null)
            {
                ScaleTransform scaleTransform = GetScaleTransform(child);
                double oldscaleX = scaleTransform.ScaleX;
                double oldscaleY = scaleTransform.ScaleY;
                scaleTransform.ScaleX = 1.0;
                scaleTransform.ScaleY = 1.0;

                TranslateTransform translateTransform = GetTranslateTransform(child);
                double oldttX = translateTransform.X;
                double oldttY = translateTransform.Y;
                translateTransform.X = 0.0;
                translateTransform.Y = 0.0;

                foreach (Rectangle o in canvas.Descendants<Rectangle>())
                {
                    GetRelativeRectanglePos(o, oldscaleX, oldscaleY, oldttX, oldttY);
                    Canvas.SetLeft(o, Left);
                    Canvas.SetTop(o, Top);
                    o.Width = RectW;
                    o.Height = RectH;
                }

                foreach (Line line in canvas.Descendants<Line>())
                {
                    // Lines keep only their image-space y, rounded to a whole pixel. They are then
                    // stretched from the translate offset across the image's ActualWidth at the
                    // new scale.
                    int rel_Y = Convert.ToInt32((line.Y1 - oldttY) / oldscaleY);
                    line.X1 = translateTransform.X;
                    line.Y1 = rel_Y * scaleTransform.ScaleY + translateTransform.Y;
                    line.X2 = Convert.ToInt32(Img.ActualWidth) * scaleTransform.ScaleX + translateTransform.X;
                    line.Y2 = rel_Y * scaleTransform.ScaleY + translateTransform.Y;
                }
            }
        }

        /// <summary>
        /// Starts one of four gestures, checked in order. In setup mode with selection checked, a
        /// click runs template matching at that image point and draws the result. With no area or
        /// separator selecting, it starts a pan; with an area selecting, it starts that area's
        /// rectangle at the click; otherwise it places the selected separator. Mouse capture
        /// follows unless a branch returns early.
        /// </summary>
        private void MouseDownEvents(MouseButtonEventArgs e)
        {
            if (child != null)
            {
                start = e.GetPosition(this);
                TranslateTransform translateTransform = GetTranslateTransform(child);
                ScaleTransform scaleTransform = GetScaleTransform(child);
                if (Context.SetupMode && Context.IsSelectionChecked)
                {
                    // The click becomes a whole image pixel, and the page number must parse as an
                    // integer. If it doesn't, or no match comes back, nothing is drawn and the
                    // mouse is not captured.
                    Point xyPoint = GetRelPoint(start);
                    PdfImagePoint p = new PdfImagePoint()
                    {
                        X = Convert.ToInt32(xyPoint.X),
                        Y = Convert.ToInt32(xyPoint.Y)
                    };
                    int pageNo;
                    if (!Int32.TryParse(Context.PageNo, out pageNo))
                        return;
                    DataFunctions.Matches TestMatches = DataFunctions.GetAccurateTemplateLocation(p, Context.ParentDirectory, pageNo, Context.TempFolder, Context.IsStartSelection);
                    if (TestMatches == null)
                        return;
                    Context.DrawTestAreas(TestMatches, true);
                }
                else if (!IsSelecting && !SeparatorSelection)
                {
                    // Pan baseline: MouseMoveEvents adds the pointer's travel since start to this
                    // translate offset.
                    origin = new Point(translateTransform.X, translateTransform.Y);
                    this.Cursor = Cursors.Hand;
                }
                else if(!SeparatorSelection)
                {
                    bool isStartArea, isEndArea, isTableArea;
                    GetAreaType(Context, SelectedArea, out isStartArea, out isEndArea, out isTableArea);
                    // Replaces any existing shape for the area, so drawing restarts from an empty
                    // rectangle at the click point. MouseMoveEvents then sizes it and
                    // MouseUpEvents sets its final fill.
                    int index = GetRectangleIndex(Context, SelectedArea);
                    var rectName = "rect" + index;
                    rectSelectArea = canvas.Descendants<Rectangle>().FirstOrDefault(r => r.Name == rectName);
                    if (rectSelectArea != null)
                        canvas.Children.Remove(rectSelectArea);

                    var bgrBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#220000FF"));
                    rectSelectArea = new Rectangle
                    {
                        Name = rectName,
                        Stroke = (isStartArea ? Brushes.Green : (isEndArea ? Brushes.Red : Brushes.Black)),
                        StrokeThickness = (isStartArea || isEndArea || isTableArea ? 2 : 1),
                        StrokeDashArray = new DoubleCollection() { 5 },
                        Fill = bgrBrush
                    };
                    if (!(isStartArea || isEndArea || isTableArea))
                    {
                        rectSelectArea.MouseDown += new MouseButtonEventHandler(Rect_MouseDown);
                        rectSelectArea.MouseUp += new MouseButtonEventHandler(Rect_MouseUp);
                        rectSelectArea.MouseMove += new MouseEventHandler(Rect_MouseMove);
                        rectSelectArea.MouseWheel += new MouseWheelEventHandler(Rect_MouseWheel);
                        rectSelectArea.PreviewMouseRightButtonDown += new MouseButtonEventHandler(Rect_PreviewMouseRightButtonDown);
                    }
                    Canvas.SetLeft(rectSelectArea, start.X);
                    Canvas.SetTop(rectSelectArea, start.Y);
                    canvas.Children.Add(rectSelectArea);
                    rectSelectArea.Visibility = Visibility.Visible;
                }
                else
                {
                    // A separator is positioned relative to the table shape, so without one the
                    // selection is cancelled after the warning.
                    Rectangle tableRect = TableRectangle;
                    if (tableRect == null)
                    {

                        MessageBox.Show("Table Area must be selected before selecting Column Separators and Row Separator.", "PrilaNex...", MessageBoxButton.OK, MessageBoxImage.Warning);
                        Separator.IsSelecting = false;
                        return;
                    }
                    var rectName = Separator.IsRowSep ? "row1" : "col" + ((Context.ColumnSeparators.IndexOf(Separator) + 1));
                    rectSelectArea = canvas.Descendants<Rectangle>().FirstOrDefault(r => r.Name == rectName);
                    if (rectSelectArea != null)
                        canvas.Children.Remove(rectSelectArea);

                    rectSelectArea = new Rectangle
                    {
                        Name = rectName,
                        Stroke = (Separator.IsRowSep ? Brushes.Purple : Brushes.Blue),
                        StrokeThickness = 2
                    };

                    // The provisional band is 10 image pixels thick, centred on the click,
                    // starting at the click and as long as the table shape is wide or tall.
                    // MouseUpEvents reads its thickness back as the separator Size.
                    if (Separator.IsRowSep)
                    {
                        Canvas.SetLeft(rectSelectArea, start.X);
                        Canvas.SetTop(rectSelectArea, start.Y - (5 * scaleTransform.ScaleY));
                        rectSelectArea.Width = tableRect.Width;
                        rectSelectArea.Height = 10 * scaleTransform.ScaleY;
                    }
                    else
                    {
                        Canvas.SetLeft(rectSelectArea, start.X - (5 * scaleTransform.ScaleX));
                        Canvas.SetTop(rectSelectArea, start.Y);
                        rectSelectArea.Width = 10 * scaleTransform.ScaleX;
                        rectSelectArea.Height = tableRect.Height;
                    }
                    canvas.Children.Add(rectSelectArea);
                    rectSelectArea.Visibility = Visibility.Visible;
                }
                child.CaptureMouse();
            }
        }

        /// <summary>
        /// Finishes the gesture begun in MouseDownEvents. A pan only restores the cursor, and a
        /// template-test click does nothing more. An area drag is written to the selected area as
        /// normalised image-pixel strings, and a separator click is written as an offset from the
        /// table edge plus the band thickness. Clearing IsSelecting afterwards makes the next click
        /// pan again.
        /// </summary>
        private void MouseUpEvents(MouseButtonEventArgs e)
        {
            if (child != null)
            {
                child.ReleaseMouseCapture();


                if (!IsSelecting && !SeparatorSelection)
                {
                    this.Cursor = Cursors.Arrow;
                }
                else if (Context.SetupMode && Context.IsSelectionChecked)
                {
                    return;
                }
                else
                {
                    if (IsSelecting)
                    {
                        GetRelativePositions();

                        // Min and Abs normalise a drag in any direction. For example, start (120,
                        // 90) and end (40, 30) in image pixels give XStart 40, YStart 30, width 80
                        // and height 60.
                        SelectedArea.SelectionWidth = Math.Abs(relativeEnd.X - relativeStart.X).ToString();
                        SelectedArea.SelectionHeight = Math.Abs(relativeEnd.Y - relativeStart.Y).ToString();
                        double startX = Math.Min(relativeEnd.X, relativeStart.X);
                        double startY = Math.Min(relativeEnd.Y, relativeStart.Y);

                        SelectedArea.XStart = startX.ToString();
                        SelectedArea.YStart = startY.ToString();
                        SelectedArea.ViewSelection = true;

                        bool isStartArea, isEndArea, isTableArea;
                        GetAreaType(Context, SelectedArea, out isStartArea, out isEndArea, out isTableArea);
                        // Start, end and table areas are left unfilled so the page shows through,
                        // while other areas keep a translucent fill.
                        if (!(isStartArea || isEndArea || isTableArea))
                        {
                            var bgrBrush = new SolidColorBrush(Colors.LightBlue) { Opacity = 0.5 };
                            rectSelectArea.Fill = bgrBrush;
                        }
                        else
                            rectSelectArea.Fill = Brushes.Transparent;

                        SelectedArea.IsSelecting = false;
                    }
                    else
                    {
                        TranslateTransform translateTransform = GetTranslateTransform(Img);
                        ScaleTransform scaleTransform = GetScaleTransform(Img);

                        int absStart = Separator.IsRowSep ? Convert.ToInt32((start.Y - translateTransform.Y) / scaleTransform.ScaleY) : Convert.ToInt32((start.X - translateTransform.X) / scaleTransform.ScaleX);
                        int offset;
                        GetOffset(absStart, out offset);
                        // The band was created 10 image pixels thick, so dividing its screen
                        // thickness by the scale gives back 10 at any zoom, up to rounding.
                        int size = Separator.IsRowSep ? Convert.ToInt32(rectSelectArea.Height / scaleTransform.ScaleY) : Convert.ToInt32(rectSelectArea.Width / scaleTransform.ScaleX);

                        Separator.Offset = offset.ToString();
                        Separator.Size = size.ToString();
                        Separator.Inferred = true;
                        Separator.ViewSelection = true;
                        Separator.IsSelecting = false;
                        rectSelectArea.Fill = Brushes.Transparent;
                    }
                }
            }
        }

        /// <summary>
        /// While the child holds capture, this either pans (whenever no area is selecting) or
        /// stretches the area rectangle between start and the pointer. The pan moves the translate
        /// by the pointer's travel since start. It then re-maps every rectangle and line from the
        /// old transform to the new one, so overlays stay on the same image pixels.
        /// </summary>
        private void MouseMoveEvents(MouseEventArgs e)
        {
            if (child != null)
            {
                MouseHitType = HitType.None;

                if (child.IsMouseCaptured)
                {
                    if (!IsSelecting)
                    {
                        TranslateTransform translateTransform = GetTranslateTransform(child);
                        ScaleTransform scaleTransform = GetScaleTransform(child);

                        double oldscaleX = scaleTransform.ScaleX;
                        double oldscaleY = scaleTransform.ScaleY;
                        double oldttX = translateTransform.X;
                        double oldttY = translateTransform.Y;

                        // For example, dragging 30 units right and 10 up from start gives v =
                        // (−30, 10), so translate becomes origin + (30, −10).
                        Vector v = start - e.GetPosition(this);
                        translateTransform.X = origin.X - v.X;
                        translateTransform.Y = origin.Y - v.Y;


                        foreach (Rectangle rectangle in canvas.Descendants<Rectangle>())
                        {
                            GetRelativeRectanglePos(rectangle, oldscaleX, oldscaleY, oldttX, oldttY);

                            double newX = Left * scaleTransform.ScaleX + translateTransform.X;
                            double newY = Top * scaleTransform.ScaleY + translateTransform.Y;
                            double newWidth = RectW * scaleTransform.ScaleX;
                            double newHeight = RectH * scaleTransform.ScaleY;

                            Canvas.SetLeft(rectangle, newX);
                            Canvas.SetTop(rectangle, newY);
                            rectangle.Width = newWidth;
                            rectangle.Height = newHeight;
                        }

                        foreach (Line line in canvas.Descendants<Line>())
                        {
                            int rel_Y = Convert.ToInt32((line.Y1 - oldttY) / oldscaleY);
                            line.X1 = translateTransform.X;
                            line.Y1 = rel_Y * scaleTransform.ScaleY + translateTransform.Y;
                            line.X2 = Convert.ToInt32(Img.ActualWidth) * scaleTransform.ScaleX + translateTransform.X;
                            line.Y2 = rel_Y * scaleTransform.ScaleY + translateTransform.Y;
                        }
                    }
                    else if (!SeparatorSelection)
                    {
                        end = e.GetPosition(this);
                        // Min and Max keep width and height non-negative when the drag goes above
                        // or left of the starting point.
                        double x = Math.Min(end.X, start.X);
                        double y = Math.Min(end.Y, start.Y);
                        double w = Math.Max(end.X, start.X) - x;
                        double h = Math.Max(end.Y, start.Y) - y;
                        rectSelectArea.Width = w;
                        rectSelectArea.Height = h;
                        Canvas.SetLeft(rectSelectArea, x);
                        Canvas.SetTop(rectSelectArea, y);
                    }
                }
            }
        }

        /// <summary>
        /// Zooms around the pointer by 0.2 per event; only the sign of Delta is used. Zooming out
        /// is refused once either scale is below 0.4, so stepping down from 1.0 reaches about 0.2
        /// before it stops.
        /// </summary>
        private void MouseWheelEvents(MouseWheelEventArgs e)
        {
            if (child != null)
            {
                ScaleTransform scaleTransform = GetScaleTransform(child);
                TranslateTransform translateTransform = GetTranslateTransform(child);

                double zoom = e.Delta > 0 ? 0.2 : -0.2;
                if (!(e.Delta > 0) && (scaleTransform.ScaleX < 0.4 || scaleTransform.ScaleY < 0.4))
                    return;

                Point relative = e.GetPosition(child);
                // Keeps the pointer's screen position fixed. For example, image x 100 with scale 1
                // and translate 0 is at screen 100; zooming to 1.2 sets translate to 100 − 120 =
                // −20, so image x 100 is still drawn at 100.
                double abosuluteX = relative.X * scaleTransform.ScaleX + translateTransform.X;
                double abosuluteY = relative.Y * scaleTransform.ScaleY + translateTransform.Y;

                double oldscaleX = scaleTransform.ScaleX;
                double oldscaleY = scaleTransform.ScaleY;
                double oldttX = translateTransform.X;
                double oldttY = translateTransform.Y;
                scaleTransform.ScaleX += zoom;
                scaleTransform.ScaleY += zoom;

                translateTransform.X = abosuluteX - relative.X * scaleTransform.ScaleX;
                translateTransform.Y = abosuluteY - relative.Y * scaleTransform.ScaleY;

                // Re-maps the overlays from the old transform to the new one, the same way
                // MouseMoveEvents does after a pan.
                foreach (Rectangle rectangle in canvas.Descendants<Rectangle>())
                {
                    GetRelativeRectanglePos(rectangle, oldscaleX, oldscaleY, oldttX, oldttY);

                    double newX = Left * scaleTransform.ScaleX + translateTransform.X;
                    double newY = Top * scaleTransform.ScaleY + translateTransform.Y;
                    double newWidth = RectW * scaleTransform.ScaleX;
                    double newHeight = RectH * scaleTransform.ScaleY;

                    Canvas.SetLeft(rectangle, newX);
                    Canvas.SetTop(rectangle, newY);
                    rectangle.Width = newWidth;
                    rectangle.Height = newHeight;
                }

                foreach (Line line in canvas.Descendants<Line>())
                {
                    int rel_Y = Convert.ToInt32((line.Y1 - oldttY) / oldscaleY);
                    line.X1 = translateTransform.X;
                    line.Y1 = rel_Y * scaleTransform.ScaleY + translateTransform.Y;
                    line.X2 = Convert.ToInt32(Img.ActualWidth) * scaleTransform.ScaleX + translateTransform.X;
                    line.Y2 = rel_Y * scaleTransform.ScaleY + translateTransform.Y;
                }
            }
        }

        private void Child_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            MouseWheelEvents(e);
        }

        private void Child_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MouseDownEvents(e);
        }

        private void Child_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            MouseUpEvents(e);
        }

        /// <summary>
        /// A right-click anywhere in the viewer returns to the unzoomed, unpanned view through
        /// Reset.
        /// </summary>
        private void Child_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            Reset();
        }

        private void Child_MouseMove(object sender, MouseEventArgs e)
        {
            MouseMoveEvents(e);
        }

        private void Rect_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            MouseWheelEvents(e);
        }

        /// <summary>
        /// In setup mode with selection checked, an editable mask (an "unMatchmask" name from
        /// UpdateAreas with edit) starts a move or resize depending on where it was hit. Other
        /// rectangles forward to the viewer's normal gesture handling.
        /// </summary>
        private void Rect_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Rectangle rect = sender as Rectangle;
            if (Context.SetupMode && Context.IsSelectionChecked && rect.Name.Contains("unMatchmask"))
            {
                MouseHitType = SetHitType(rect, e.GetPosition(this));
                SetMouseCursor(rect);
                // A press outside the rectangle's bounds (HitType.None) starts no drag.
                if (MouseHitType == HitType.None) return;
                LastPoint = e.GetPosition(this);
                DragInProgress = true;
                return;
            }
            else
            {
                MouseDownEvents(e);
            }
        }

        /// <summary>
        /// Ends any mask drag, then writes the edited mask back. Names containing
        /// "unMatchmaskStart" update start-side masks and "unMatchmaskEnd" end-side ones; other
        /// rectangles go to MouseUpEvents.
        /// </summary>
        private void Rect_MouseUp(object sender, MouseButtonEventArgs e)
        {
            DragInProgress = false;
            Rectangle rect = sender as Rectangle;
            if (Context.SetupMode && Context.IsSelectionChecked && rect.Name.Contains("unMatchmask"))
            {
                if (rect.Name.Contains("unMatchmaskStart"))
                    UpdateMaskValues(rect);
                else if (rect.Name.Contains("unMatchmaskEnd"))
                    UpdateMaskValues(rect, false);
            }
            else
            {
                MouseUpEvents(e);
            } 
        }

        /// <summary>
        /// During a mask drag, applies the pointer's movement since LastPoint to the part that was
        /// grabbed. When not dragging, it only updates the hit type and cursor while hovering.
        /// </summary>
        private void Rect_MouseMove(object sender, MouseEventArgs e)
        {
            Rectangle rect = sender as Rectangle;
            if (Context.SetupMode && Context.IsSelectionChecked && rect.Name.Contains("unMatchmask"))
            {
                if (DragInProgress)
                {
                    Point point = e.GetPosition(this);

                    //  get the position of the mouse relative to the LastPoint.
                    double dx = point.X - LastPoint.X;
                    double dy = point.Y - LastPoint.Y;

                    double left = Canvas.GetLeft(rect);
                    double top = Canvas.GetTop(rect);
                    double width = rect.Width;
                    double height = rect.Height;

                    // A change that would make width or height zero or negative is dropped and
                    // LastPoint is kept. The next move then measures from the last accepted point.
                    switch (MouseHitType)
                    {
                        // Body moves the whole rectangle, while corner and edge cases move only
                        // the grabbed sides so the opposite sides stay put. For example, UL with
                        // dx = dy = 5 moves left and top by 5 and shrinks width and height by 5.
                        case HitType.Body:
                            left += dx;
                            top += dy;
                            break;
                        case HitType.UL:
                            left += dx;
                            top += dy;
                            width -= dx;
                            height -= dy;
                            break;
                        case HitType.UR:
                            top += dy;
                            width += dx;
                            height -= dy;
                            break;
                        case HitType.LR:
                            width += dx;
                            height += dy;
                            break;
                        case HitType.LL:
                            left += dx;
                            width -= dx;
                            height += dy;
                            break;
                        case HitType.L:
                            left += dx;
                            width -= dx;
                            break;
                        case HitType.R:
                            width += dx;
                            break;
                        case HitType.B:
                            height += dy;
                            break;
                        case HitType.T:
                            top += dy;
                            height -= dy;
                            break;
                    }

                    // Don't go negative.
                    if (width > 0 && height > 0)
                    {
                        // Update the rectangle.
                        Canvas.SetLeft(rect, left);
                        Canvas.SetTop(rect, top);
                        rect.Width = width;
                        rect.Height = height;

                        // Save the point for the next time.
                        LastPoint = point;
                    }
                }
                else
                {
                    MouseHitType = SetHitType(rect, e.GetPosition(this));
                    SetMouseCursor(rect);
                }
            }
            else
            {
                MouseMoveEvents(e);
            }
        }

        private void Rect_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            Reset();
        }

        /// <summary>
        /// Hit test in viewer coordinates with a 10-unit band inside each edge; corners win over
        /// edges, and left/right edges win over top/bottom. For example, a point 3 units from the
        /// left and 4 from the top is UL, and 3 from the left and 40 from the top is L. Anything
        /// outside the bounds is None.
        /// </summary>
        private HitType SetHitType(Rectangle rect, Point point)
        {
            double left = Canvas.GetLeft(rect);
            if (point.X < left)
                return HitType.None;
            double top = Canvas.GetTop(rect);
            if (point.Y < top)
                return HitType.None;
            double right = left + rect.Width;
            if (point.X > right)
                return HitType.None;
            double bottom = top + rect.Height;
            if (point.Y > bottom)
                return HitType.None;

            const double GAP = 10;
            if (point.X - left < GAP)
            {
                if (point.Y - top < GAP)
                    return HitType.UL;
                if (bottom - point.Y < GAP)
                    return HitType.LL;
                return HitType.L;
            }
            if (right - point.X < GAP)
            {
                if (point.Y - top < GAP)
                    return HitType.UR;
                if (bottom - point.Y < GAP)
                    return HitType.LR;
                return HitType.R;
            }
            if (point.Y - top < GAP) return HitType.T;
            if (bottom - point.Y < GAP) return HitType.B;
            return HitType.Body;
        }

        /// <summary>
        /// Picks a move or resize cursor matching MouseHitType and changes only the rectangle's own
        /// cursor.
        /// </summary>
        private void SetMouseCursor(Rectangle rect)
        {
            // See what cursor we should display.
            Cursor desired_cursor = Cursors.Arrow;
            switch (MouseHitType)
            {
                case HitType.None:
                    desired_cursor = Cursors.Arrow;
                    break;
                case HitType.Body:
                    desired_cursor = Cursors.ScrollAll;
                    break;
                case HitType.UL:
                case HitType.LR:
                    desired_cursor = Cursors.SizeNWSE;
                    break;
                case HitType.UR:
                case HitType.LL:
                    desired_cursor = Cursors.SizeNESW;
                    break;
                case HitType.T:
                case HitType.B:
                    desired_cursor = Cursors.SizeNS;
                    break;
                case HitType.L:
                case HitType.R:
                    desired_cursor = Cursors.SizeWE;
                    break;
            }

            // Display the desired cursor.
            if (rect.Cursor != desired_cursor)
                rect.Cursor = desired_cursor;
        }

        /// <summary>
        /// Converts an edited mask rectangle back into its child area. The 1-based number after
        /// "unMatchmaskStartArea" or "unMatchmaskEndArea" selects ChildAreas[number − 1], and the
        /// "unMatchstartArea1" or "unMatchendArea1" shape is the parent. Position is the parent
        /// area's stored X/Y plus the mask's image-space offset from that shape. Size is the screen
        /// size divided by the scale.
        /// </summary>
        private void UpdateMaskValues(Rectangle maskSelection, bool start = true)
        {
            int noInList = 0;
            Rectangle maskBase = null;
            // Convert.ToInt32 throws FormatException if the text after the prefix is not a number.
            noInList = Convert.ToInt32(maskSelection.Name.Substring((start ? "unMatchmaskStartArea" : "unMatchmaskEndArea").Length)) - 1;
            var parentRect = start ? "unMatchstartArea1" : "unMatchendArea1";
            maskBase = canvas.Descendants<Rectangle>().FirstOrDefault(r => r.Name == parentRect);

            var translateTransform = GetTranslateTransform(child);
            var scaleTransform = GetScaleTransform(child);

            // The start side uses FixedSelArea in fixed mode and StartSelArea otherwise; the end
            // side uses EndSelArea.
            PdfSetupContext.SelectedAreas area = start ? (Context.IsFixedArea ? Context.FixedSelArea : Context.StartSelArea) : Context.EndSelArea;

            if (area != null && maskBase != null)
            {
                PdfSetupContext.Area areaProps = area.GetAreaProps(null);
                Point parentXY = GetRelPoint(new Point(Canvas.GetLeft(maskBase), Canvas.GetTop(maskBase)));
                var selArea = area.ChildAreas[noInList];
                if (selArea != null)
                {
                    var childXY = ImgViewer.GetRelPoint(new Point(Canvas.GetLeft(maskSelection), Canvas.GetTop(maskSelection)));

                    selArea.Update = false;
                    // For example, parent area X 100, parent shape at image x 40 and mask at image
                    // x 55 give XStart 100 + 55 − 40 = 115.
                    selArea.XStart = (Convert.ToInt32(areaProps.X + childXY.X - parentXY.X)).ToString();
                    selArea.YStart = (Convert.ToInt32(areaProps.Y + childXY.Y - parentXY.Y)).ToString();
                    // For example, a mask 60 units wide at ScaleX 1.5 is stored as width 40.
                    selArea.SelectionWidth = Convert.ToInt32(maskSelection.Width / scaleTransform.ScaleX).ToString();
                    selArea.SelectionHeight = Convert.ToInt32(maskSelection.Height / scaleTransform.ScaleY).ToString();
                    selArea.Update = true;
                }

            }
        }
        #endregion

    }
}
