using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PrilaNex.net
{
    /// <summary>
    /// A tree seen by its children and parent; VisualTreeAdapter and LogicalTreeAdapter give this
    /// view of the WPF visual and logical trees.
    /// </summary>
    public interface ILinqTree<T>
    {
        IEnumerable<T> Children();

        T Parent { get; }
    }

    /// <summary>
    /// LINQ queries over the visual tree: elements below an element (depth first) and above it.
    /// </summary>
    public static class TreeExtensions
    {
        public static IEnumerable<DependencyObject> Descendants(this DependencyObject item)
        {
            foreach (var child in new VisualTreeAdapter(item).Children())
            {
                yield return child;
                foreach (var descendant in child.Descendants())
                    yield return descendant;
            }
        }

        public static IEnumerable<T> Descendants<T>(this DependencyObject item)
        {
            return item.Descendants().OfType<T>();
        }

        public static IEnumerable<DependencyObject> Ancestors(this DependencyObject item)
        {
            var parent = new VisualTreeAdapter(item).Parent;
            while (parent != null)
            {
                yield return parent;
                parent = new VisualTreeAdapter(parent).Parent;
            }
        }

        public static IEnumerable<T> Ancestors<T>(this DependencyObject item)
        {
            return item.Ancestors().OfType<T>();
        }

        public static IEnumerable<DependencyObject> AncestorsAndSelf(this DependencyObject item)
        {
            yield return item;
            foreach (var ancestor in item.Ancestors())
                yield return ancestor;
        }

        public static IEnumerable<T> AncestorsAndSelf<T>(this DependencyObject item)
        {
            return item.AncestorsAndSelf().OfType<T>();
        }
    }
}
