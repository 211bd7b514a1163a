// Stand-in for CsQuery's CQ (the CsQuery package is not served here): a jQuery-style selection
// over an AngleSharp document, with only the members PrilaNex.net calls (WebParser and
// DataFunctions.QueryHtmlFile).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace CsQuery
{
    public class CQ : IEnumerable<IDomObject>
    {
        private readonly List<INode> nodes;
        private readonly IDocument document;
        private readonly bool isDocument;
        private readonly CQ previous;

        private CQ(IDocument document, IEnumerable<INode> nodes, bool isDocument, CQ previous)
        {
            this.document = document;
            this.nodes = nodes.Distinct().ToList();
            this.isDocument = isDocument;
            this.previous = previous;
        }

        public CQ(IDomObject element)
            : this(element.Node.Owner, new[] { element.Node }, false, null)
        {
        }

        public static CQ Create(string html)
        {
            var doc = new HtmlParser().ParseDocument(html ?? string.Empty);
            return new CQ(doc, new INode[] { doc.DocumentElement }, true, null);
        }

        public static CQ Create(Stream stream)
        {
            var doc = new HtmlParser().ParseDocument(stream);
            return new CQ(doc, new INode[] { doc.DocumentElement }, true, null);
        }

        private IEnumerable<IElement> Elems => nodes.OfType<IElement>();

        private CQ New(IEnumerable<INode> result) => new CQ(document, result, false, this);

        private static IEnumerable<INode> Filtered(IEnumerable<IElement> elements, string selector)
            => string.IsNullOrEmpty(selector) ? elements : elements.Where(e => e.Matches(selector));

        public CQ this[string selector]
        {
            get
            {
                if (isDocument)
                    return New(document.QuerySelectorAll(selector));
                return New(Elems.SelectMany(e => e.QuerySelectorAll(selector)));
            }
        }

        public int Length => nodes.Count;

        public IEnumerable<IDomElement> Elements => Elems.Select(e => (IDomElement)new DomObject(e));

        public IDomElement FirstElement() => Elems.Select(e => (IDomElement)new DomObject(e)).FirstOrDefault();

        public IEnumerator<IDomObject> GetEnumerator() => nodes.Select(DomObject.Wrap).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public CQ AndSelf() => New(previous == null ? nodes : previous.nodes.Concat(nodes));

        public string Attr(string name) => Elems.FirstOrDefault()?.GetAttribute(name);

        public CQ Children() => Children(null);

        public CQ Children(string selector) => New(Elems.SelectMany(e => Filtered(e.Children, selector)));

        public CQ Closest(string selector)
            => New(Elems.Select(e => e.Closest(selector)).Where(e => e != null));

        public CQ Contents() => New(nodes.SelectMany(n => n.ChildNodes));

        public string Css(string name)
        {
            var style = Attr("style");
            if (style == null)
                return null;
            foreach (var declaration in style.Split(';'))
            {
                var i = declaration.IndexOf(':');
                if (i > 0 && declaration.Substring(0, i).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                    return declaration.Substring(i + 1).Trim();
            }
            return null;
        }

        public object Data(string name) => Attr("data-" + name);

        public CQ Eq(int index)
        {
            var i = index < 0 ? nodes.Count + index : index;
            return New(i >= 0 && i < nodes.Count ? new[] { nodes[i] } : new INode[0]);
        }

        public CQ Filter(string selector) => New(Filtered(Elems, selector));

        public CQ Find(string selector) => New(Elems.SelectMany(e => e.QuerySelectorAll(selector)));

        public CQ First() => New(nodes.Take(1));

        public CQ Last() => New(nodes.Skip(Math.Max(0, nodes.Count - 1)));

        public IDomObject Get(int index)
        {
            var i = index < 0 ? nodes.Count + index : index;
            return i >= 0 && i < nodes.Count ? DomObject.Wrap(nodes[i]) : null;
        }

        public CQ Has(string selector) => New(Elems.Where(e => e.QuerySelector(selector) != null));

        public bool HasClass(string name) => Elems.Any(e => e.ClassList.Contains(name));

        public string Html() => (nodes.FirstOrDefault() as IElement)?.InnerHtml;

        public int Index()
        {
            var first = Elems.FirstOrDefault();
            if (first?.ParentElement == null)
                return -1;
            return first.ParentElement.Children.ToList().IndexOf(first);
        }

        public int Index(string selector)
        {
            var first = Elems.FirstOrDefault();
            return first == null ? -1 : document.QuerySelectorAll(selector).ToList().IndexOf(first);
        }

        public bool Is(string selector) => Elems.Any(e => e.Matches(selector));

        public CQ Next() => Next(null);

        public CQ Next(string selector)
            => New(Filtered(Elems.Select(e => e.NextElementSibling).Where(e => e != null), selector));

        public CQ NextAll() => NextAll(null);

        public CQ NextAll(string selector) => New(Filtered(Elems.SelectMany(Following), selector));

        public CQ NextUntil() => NextUntil(null, null);

        public CQ NextUntil(string until) => NextUntil(until, null);

        public CQ NextUntil(string until, string filter)
            => New(Filtered(Elems.SelectMany(e => Until(Following(e), until)), filter));

        public CQ Not(string selector) => New(nodes.Where(n => !(n is IElement e && e.Matches(selector))));

        public CQ Parent() => Parent(null);

        public CQ Parent(string selector)
            => New(Filtered(nodes.Select(n => n.ParentElement).Where(p => p != null), selector));

        public CQ Parents() => Parents(null);

        public CQ Parents(string selector) => New(Filtered(nodes.SelectMany(Ancestors), selector));

        public CQ ParentsUntil() => ParentsUntil(null, null);

        public CQ ParentsUntil(string until) => ParentsUntil(until, null);

        public CQ ParentsUntil(string until, string filter)
            => New(Filtered(nodes.SelectMany(n => Until(Ancestors(n), until)), filter));

        public CQ Prev() => Prev(null);

        public CQ Prev(string selector)
            => New(Filtered(Elems.Select(e => e.PreviousElementSibling).Where(e => e != null), selector));

        public CQ PrevAll() => PrevAll(null);

        public CQ PrevAll(string selector) => New(Filtered(Elems.SelectMany(Preceding), selector));

        public CQ PrevUntil() => PrevUntil(null, null);

        public CQ PrevUntil(string until) => PrevUntil(until, null);

        public CQ PrevUntil(string until, string filter)
            => New(Filtered(Elems.SelectMany(e => Until(Preceding(e), until)), filter));

        public object Prop(string name)
        {
            var e = Elems.FirstOrDefault();
            if (e == null)
                return null;
            switch (name.ToLowerInvariant())
            {
                case "checked":
                case "selected":
                case "disabled":
                case "readonly":
                case "multiple":
                    return e.HasAttribute(name);
                case "tagname":
                case "nodename":
                    return e.NodeName;
                case "innerhtml":
                    return e.InnerHtml;
                case "outerhtml":
                    return e.OuterHtml;
                case "innertext":
                case "textcontent":
                    return e.TextContent;
                default:
                    return e.GetAttribute(name);
            }
        }

        public CQ Siblings() => Siblings(null);

        public CQ Siblings(string selector)
            => New(Filtered(Elems.SelectMany(e => Preceding(e).Reverse().Concat(Following(e))), selector));

        public CQ Slice(int start) => Slice(start, nodes.Count);

        public CQ Slice(int start, int end)
        {
            if (start < 0) start = Math.Max(0, nodes.Count + start);
            if (end < 0) end = nodes.Count + end;
            end = Math.Min(end, nodes.Count);
            return New(end > start ? nodes.Skip(start).Take(end - start) : new INode[0]);
        }

        public string Text() => string.Concat(nodes.Select(n => n.TextContent));

        public string Val()
        {
            var e = Elems.FirstOrDefault();
            switch (e?.NodeName)
            {
                case null:
                    return null;
                case "TEXTAREA":
                    return e.TextContent;
                case "SELECT":
                    var option = e.QuerySelector("option[selected]") ?? e.QuerySelector("option");
                    return option == null ? null : option.GetAttribute("value") ?? option.TextContent;
                default:
                    return e.GetAttribute("value");
            }
        }

        private static IEnumerable<IElement> Following(IElement e)
        {
            for (var s = e.NextElementSibling; s != null; s = s.NextElementSibling)
                yield return s;
        }

        private static IEnumerable<IElement> Preceding(IElement e)
        {
            for (var s = e.PreviousElementSibling; s != null; s = s.PreviousElementSibling)
                yield return s;
        }

        private static IEnumerable<IElement> Ancestors(INode n)
        {
            for (var p = n.ParentElement; p != null; p = p.ParentElement)
                yield return p;
        }

        private static IEnumerable<IElement> Until(IEnumerable<IElement> sequence, string until)
            => string.IsNullOrEmpty(until) ? sequence : sequence.TakeWhile(e => !e.Matches(until));
    }
}
