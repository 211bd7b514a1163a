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
        /// Removes every item the predicate picks; returns how many were removed.
        /// </summary>
        public static int RemoveWhere<T>(this IList<T> list, Func<T, bool> predicate)
        {
            int removed = 0;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (predicate(list[i]))
                {
                    list.RemoveAt(i);
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>
        /// Index of the last item the predicate picks, or -1.
        /// </summary>
        public static int LastIndexOf<T>(this IList<T> list, Func<T, bool> predicate)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (predicate(list[i]))
                    return i;
            }
            return -1;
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
        /// Index of the first item the predicate picks, or -1.
        /// </summary>
        public static int IndexOf<T>(this IList<T> list, Func<T, bool> predicate)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (predicate(list[i]))
                    return i;
            }
            return -1;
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
