// Stand-in for CsQuery's IDomObject.GetDescendentElements, which the CsQuery 1.3.4 package served here
// lacks: every element below the node, in document order.
using System.Collections.Generic;

namespace CsQuery
{
    public static class DomObjectExtensions
    {
        public static IEnumerable<IDomElement> GetDescendentElements(this IDomObject node)
        {
            foreach (var child in node.ChildElements)
            {
                yield return child;
                foreach (var descendant in child.GetDescendentElements())
                    yield return descendant;
            }
        }
    }
}
