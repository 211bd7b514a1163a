// Stand-in for CsQuery's IDomObject/IDomElement (the CsQuery package is not served here):
// a node of an AngleSharp document seen through the members PrilaNex.net calls.
using System.Collections.Generic;
using System.Linq;
using AngleSharp.Dom;

namespace CsQuery
{
    public interface IDomObject
    {
        string NodeName { get; }
        string InnerText { get; }
        string InnerHTML { get; }
        string OuterHTML { get; }
        string GetAttribute(string name, string defaultValue);
        IEnumerable<IDomElement> GetDescendentElements();
        INode Node { get; }
    }

    public interface IDomElement : IDomObject
    {
    }

    internal class DomObject : IDomElement
    {
        public DomObject(INode node) { Node = node; }

        public INode Node { get; }

        internal static IDomObject Wrap(INode node) => node == null ? null : new DomObject(node);

        public string NodeName => Node.NodeName;

        public string InnerText => Node.TextContent;

        public string InnerHTML => (Node as IElement)?.InnerHtml ?? Node.TextContent;

        public string OuterHTML => (Node as IElement)?.OuterHtml ?? Node.TextContent;

        public string GetAttribute(string name, string defaultValue)
        {
            var element = Node as IElement;
            return element != null && element.HasAttribute(name) ? element.GetAttribute(name) : defaultValue;
        }

        public IEnumerable<IDomElement> GetDescendentElements()
        {
            return Node.GetDescendants().OfType<IElement>().Select(e => (IDomElement)new DomObject(e));
        }

        public override bool Equals(object obj) => obj is DomObject other && ReferenceEquals(other.Node, Node);

        public override int GetHashCode() => Node.GetHashCode();
    }
}
