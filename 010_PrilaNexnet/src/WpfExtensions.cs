using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net
{
    /// <summary>
    /// Small extension methods the windows and view models call.
    /// </summary>
    public static class WpfExtensions
    {
        /// <summary>
        /// Appends text on a new line, or as the first line when the builder is empty.
        /// </summary>
        public static StringBuilder AppendAfterLine(this StringBuilder builder, string text)
        {
            if (builder.Length > 0)
                builder.AppendLine();
            return builder.Append(text);
        }

        /// <summary>
        /// Removes count items from index on.
        /// </summary>
        public static void RemoveRange<T>(this IList<T> list, int index, int count)
        {
            for (int i = 0; i < count; i++)
                list.RemoveAt(index);
        }

        /// <summary>
        /// Runs the action on each item.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
                action(item);
        }

        /// <summary>
        /// Scrolls the items control so the container of item sits in the middle of the view.
        /// </summary>
        public static void ScrollToCenterOfView(this ItemsControl itemsControl, object item)
        {
            var container = itemsControl.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
            if (container == null)
                return;
            var scrollViewer = itemsControl.Descendants<ScrollViewer>().FirstOrDefault();
            if (scrollViewer == null)
            {
                container.BringIntoView();
                return;
            }
            Point position = container.TransformToAncestor(scrollViewer).Transform(new Point(0, 0));
            scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + position.X + container.ActualWidth / 2 - scrollViewer.ViewportWidth / 2);
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + position.Y + container.ActualHeight / 2 - scrollViewer.ViewportHeight / 2);
        }
    }
}
