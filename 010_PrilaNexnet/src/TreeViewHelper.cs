/*
 * Adds two attached properties for TreeViewItem. Setting EnableIsLast to true computes IsLast,
 * which is true when the item's container is the last one among its parent's items. It keeps
 * IsLast current by handling the parent generator's ItemsChanged event.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net
{
    internal static class TreeViewHelper
    {
        public static readonly DependencyProperty EnableIsLastProperty =
            DependencyProperty.RegisterAttached("EnableIsLast", typeof(bool), typeof(TreeViewHelper), 
            new FrameworkPropertyMetadata(EnableIsLastChanged));

        public static bool GetEnableIsLast(TreeViewItem obj) { return (bool)obj.GetValue(EnableIsLastProperty); }

        public static void SetEnableIsLast(TreeViewItem obj, bool value) { obj.SetValue(EnableIsLastProperty, value); }

        private static void EnableIsLastChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                var tvi = d as TreeViewItem;
                if (tvi == null) return;
                // An item not yet inside an ItemsControl gets IsLast false and no handler is
                // attached.
                var itemsControl = ItemsControl.ItemsControlFromItemContainer(tvi);
                if (itemsControl != null)
                    itemsControl.ItemContainerGenerator.ItemsChanged += (sender, args) =>
                    {
                        // The parent is looked up again on each change; if the item has been
                        // detached, IsLast keeps its last value.
                        var itemsCtrl = ItemsControl.ItemsControlFromItemContainer(tvi);
                        if (itemsCtrl != null)
                            tvi.SetValue(IsLastProperty, 
                                itemsCtrl.ItemContainerGenerator.IndexFromContainer(tvi) == itemsCtrl.Items.Count - 1);
                    };

                // With three items, the last container's index 2 equals Count - 1, so IsLast
                // becomes true; the others get false.
                tvi.SetValue(IsLastProperty, 
                    itemsControl != null && itemsControl.ItemContainerGenerator.IndexFromContainer(tvi) == itemsControl.Items.Count - 1);
            }
        }

        public static readonly DependencyProperty IsLastProperty =
            DependencyProperty.RegisterAttached("IsLast", typeof(bool), typeof(TreeViewHelper), new FrameworkPropertyMetadata());

        public static bool GetIsLast(TreeViewItem obj) { return (bool)obj.GetValue(IsLastProperty); }

        public static void SetIsLast(TreeViewItem obj, bool value) { obj.SetValue(IsLastProperty, value); }
    }
}
