/*
 * Two adapters expose a WPF element's visual tree and its logical tree through
 * ILinqTree<DependencyObject>. Each wraps one node and answers Children and Parent with
 * VisualTreeHelper or LogicalTreeHelper.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace PrilaNex.net
{
    public class VisualTreeAdapter : ILinqTree<DependencyObject>
    {
        private DependencyObject _item;

        public VisualTreeAdapter(DependencyObject item) { _item = item; }

        public IEnumerable<DependencyObject> Children()
        {
            // The child count is read once, and children are yielded lazily as the caller
            // enumerates.
            for(int childrenCount = VisualTreeHelper.GetChildrenCount(_item), i = 0; i < childrenCount; i++)
                yield return VisualTreeHelper.GetChild(_item, i);
        }

        public DependencyObject Parent
        {
            get
            {
                // A TextElement is not a Visual, so null is returned instead of passing it to
                // VisualTreeHelper.GetParent.
                if (_item is TextElement) return null;
                return VisualTreeHelper.GetParent(_item);
            }
        }
    }

    public class LogicalTreeAdapter : ILinqTree<DependencyObject>
    {
        private DependencyObject _item;

        public LogicalTreeAdapter(DependencyObject item) { _item = item; }

        /// <summary>
        /// OfType drops logical children that are not DependencyObjects, such as plain strings.
        /// </summary>
        public IEnumerable<DependencyObject> Children() => LogicalTreeHelper.GetChildren(_item).OfType<DependencyObject>();

        public DependencyObject Parent => LogicalTreeHelper.GetParent(_item);
    }
}
