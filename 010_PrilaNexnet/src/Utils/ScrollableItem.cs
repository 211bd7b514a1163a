/*
 * A content control that can be scrolled into view by a routed command or by a double-click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PrilaNex.net.Utils
{
    public class ScrollableItem : ContentControl
    {
        public static RoutedUICommand ScrollIntoViewCommand;

        static ScrollableItem()
        {
            // Shared by all instances; a source that targets a ScrollableItem raises it.
            ScrollIntoViewCommand = new RoutedUICommand("ScrollIntoView", "ScrollIntoView", typeof(ScrollableItem));
            // Without this override the control would look up its default template under the
            // ContentControl key rather than its own type.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ScrollableItem), new FrameworkPropertyMetadata(typeof(ScrollableItem)));
            // A class-level binding lets every ScrollableItem answer the command without
            // per-instance bindings.
            CommandManager.RegisterClassCommandBinding(typeof(ScrollableItem), new CommandBinding(ScrollIntoViewCommand, OnScrollIntoViewCommand));
        }

        private static void OnScrollIntoViewCommand(object sender, ExecutedRoutedEventArgs e)
        {
            ((ScrollableItem)sender).BringIntoView();
        }

        /// <summary>
        /// The base handler is never called here, so a double-click only scrolls.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.BringIntoView();
        }
    }
}
