/*
 * Code-behind for a pivot table window where the user drags column items from item lists and drops
 * them onto row, column or value areas. A preview left-button press hit-tests the pressed point
 * and walks up the visual tree to the item's container. If it finds one, it starts a move drag
 * that carries a DragData. Each drop handler unwraps that DragData, requires its item to be a
 * PivotTableContext.ColumnItem, and passes the item's Info to the matching add method on the
 * window's context.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace PrilaNex.net
{
    internal partial class PivotTableWindow : PrilaNexWindow
    {
        /// <summary>
        /// The context given to the base is read back by the drop handlers through Context, cast to
        /// PivotTableContext.
        /// </summary>
        public PivotTableWindow(PivotTableContext context) : base(context)
        {
            InitializeComponent();
        }

        private void Row_Drop(object sender, DragEventArgs e)
        {
            var itemsControl = TreeExtensions.Descendants<ItemsControl>((DependencyObject)sender);

            if (itemsControl == null)
                return;

            DragData data = e.Data.GetData(typeof(DragData)) as DragData;

            if (data == null)
                return;

            PivotTableContext.ColumnItem columnItem = data.DragItem as PivotTableContext.ColumnItem;

            // A drag whose item is not a ColumnItem ends here and leaves the pivot layout
            // unchanged.
            if (columnItem == null)
                return;

            (Context as PivotTableContext).AddPivotRow(columnItem.Info);
        }

        private void Column_Drop(object sender, DragEventArgs e)
        {
            var itemsControl = TreeExtensions.Descendants<ItemsControl>((DependencyObject)sender);

            if (itemsControl == null)
                return;

            DragData data = e.Data.GetData(typeof(DragData)) as DragData;

            if (data == null)
                return;

            PivotTableContext.ColumnItem columnItem = data.DragItem as PivotTableContext.ColumnItem;

            if (columnItem == null)
                return;

            (Context as PivotTableContext).AddPivotColumn(columnItem.Info);
        }

        /// <summary>
        /// A drop on the value area adds the column as a report column rather than as a pivot row
        /// or column.
        /// </summary>
        private void SigmaValue_Drop(object sender, DragEventArgs e)
        {
            var itemsControl = TreeExtensions.Descendants<ItemsControl>((DependencyObject)sender);

            if (itemsControl == null)
                return;

            DragData data = e.Data.GetData(typeof(DragData)) as DragData;

            if (data == null)
                return;

            PivotTableContext.ColumnItem columnItem = data.DragItem as PivotTableContext.ColumnItem;

            if (columnItem == null)
                return;

            (Context as PivotTableContext).AddReportColumn(columnItem.Info);
        }

        private void ColumnItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ItemsControl source = sender as ItemsControl;
            if (source == null)
                return;

            var data = GetDataFromItemsControl(source, e.GetPosition(source));
            if (data != null)
            {
                // DoDragDrop runs until the drag ends, so any drop handler fires before this call
                // returns.
                DragDrop.DoDragDrop(source, data, DragDropEffects.Move);
            }
        }

        private void SigmaValues_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ItemsControl source = sender as ItemsControl;
            if (source == null)
                return;

            var data = GetDataFromItemsControl(source, e.GetPosition(source));
            if (data != null)
            {
                DragDrop.DoDragDrop(source, data, DragDropEffects.Move);
            }
        }

        /// <summary>
        /// Climbs from the hit element through its visual parents until ItemFromContainer maps one
        /// to a data item. It returns null if the point hits nothing or the climb reaches the
        /// ItemsControl itself.
        /// </summary>
        private static DragData GetDataFromItemsControl(ItemsControl source, Point point)
        {
            var eleSrc = source.InputHitTest(point) as UIElement;
            if (eleSrc != null)
            {
                object data = DependencyProperty.UnsetValue;
                while (data == DependencyProperty.UnsetValue)
                {
                    data = source.ItemContainerGenerator.ItemFromContainer(eleSrc);

                    if (data == DependencyProperty.UnsetValue)
                    {
                        eleSrc = VisualTreeHelper.GetParent(eleSrc) as UIElement;
                    }

                    // Reaching the ItemsControl means the press landed outside every item
                    // container, so no drag starts.
                    if (eleSrc == source)
                    {
                        return null;
                    }
                }

                if (data != DependencyProperty.UnsetValue)
                {
                    return new DragData
                    {
                        DragItem = data,
                        Control = source,
                        DragStart = source.PointToScreen(point)
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Drag payload that holds the dragged data item, the list it came from and the drag's
        /// starting point in screen coordinates.
        /// </summary>
        class DragData
        {
            public object DragItem;
            public ItemsControl Control;
            public Point DragStart;
        }
    }
}
