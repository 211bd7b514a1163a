// Stand-in for the format objects of Microsoft.Office.Interop.Excel (Font, Interior, Border,
// Borders, Style, Styles, FormatCondition(s), TableStyle(s), TableStyleElement(s), DisplayFormat):
// they hold the properties set on them, as variants, as the interop assembly types them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class Font
    {
        public dynamic Name { get; set; } = "Calibri";
        public dynamic Size { get; set; } = 11.0;
        public dynamic Bold { get; set; } = false;
        public dynamic Italic { get; set; } = false;
        public dynamic FontStyle { get; set; } = "Regular";
        public dynamic Underline { get; set; } = XlUnderlineStyle.xlUnderlineStyleNone;
        public dynamic Strikethrough { get; set; } = false;
        public dynamic Color { get; set; } = 0.0;
        public dynamic ColorIndex { get; set; } = XlColorIndex.xlColorIndexAutomatic;
    }

    public class Interior
    {
        public dynamic Color { get; set; } = 16777215.0;
        public dynamic ColorIndex { get; set; } = XlColorIndex.xlColorIndexNone;
        public dynamic Pattern { get; set; } = Constants.xlNone;
        public dynamic PatternColor { get; set; } = 0.0;
        public dynamic PatternColorIndex { get; set; } = XlColorIndex.xlColorIndexAutomatic;
    }

    public class Border
    {
        public dynamic LineStyle { get; set; } = XlLineStyle.xlLineStyleNone;
        public dynamic Weight { get; set; } = 2;
        public dynamic Color { get; set; } = 0.0;
        public dynamic ColorIndex { get; set; } = XlColorIndex.xlColorIndexAutomatic;
    }

    /// <summary>The borders of a cell by index; setting a property on Borders sets it on every edge.</summary>
    public class Borders : IEnumerable
    {
        readonly Dictionary<XlBordersIndex, Border> borders = new Dictionary<XlBordersIndex, Border>();

        [System.Runtime.CompilerServices.IndexerName("_Index")]

        public Border this[XlBordersIndex Index]
        {
            get
            {
                Border border;
                if (!borders.TryGetValue(Index, out border))
                    borders[Index] = border = new Border();
                return border;
            }
        }

        public Border Item(XlBordersIndex Index) => this[Index];

        public int Count => 8;

        IEnumerable<Border> Edges => new[] { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlEdgeRight }.Select(i => this[i]);

        public dynamic LineStyle { get { return this[XlBordersIndex.xlEdgeLeft].LineStyle; } set { foreach (var b in Edges) b.LineStyle = value; } }
        public dynamic Weight { get { return this[XlBordersIndex.xlEdgeLeft].Weight; } set { foreach (var b in Edges) b.Weight = value; } }
        public dynamic Color { get { return this[XlBordersIndex.xlEdgeLeft].Color; } set { foreach (var b in Edges) b.Color = value; } }
        public dynamic ColorIndex { get { return this[XlBordersIndex.xlEdgeLeft].ColorIndex; } set { foreach (var b in Edges) b.ColorIndex = value; } }

        public IEnumerator GetEnumerator() => Edges.GetEnumerator();
    }

    public class Style
    {
        public string Name { get; set; }
        public Font Font { get; } = new Font();
        public Interior Interior { get; } = new Interior();
        public Borders Borders { get; } = new Borders();
        public dynamic NumberFormat { get; set; } = "General";
    }

    public class Styles : IEnumerable
    {
        readonly List<Style> styles = new List<Style>();

        public Style Add(string Name, object BasedOn = null)
        {
            var style = new Style { Name = Name };
            styles.Add(style);
            return style;
        }

        public Style this[object Index] => Index is string name ? styles.First(s => s.Name == name) : styles[Convert.ToInt32(Index) - 1];

        public int Count => styles.Count;

        public IEnumerator GetEnumerator() => styles.GetEnumerator();
    }

    public class FormatCondition
    {
        internal FormatConditions owner;

        public XlFormatConditionType Type { get; internal set; }
        public dynamic Formula1 { get; internal set; }
        public dynamic NumberFormat { get; set; } = "General";
        public Font Font { get; } = new Font();
        public Interior Interior { get; } = new Interior();
        public Borders Borders { get; } = new Borders();
        public bool StopIfTrue { get; set; }
        public Range AppliesTo { get; internal set; }

        public void SetFirstPriority()
        {
            owner.list.Remove(this);
            owner.list.Insert(0, this);
        }

        public void Delete()
        {
            owner.list.Remove(this);
        }
    }

    /// <summary>The conditional formats of a sheet that touch a range (1-based).</summary>
    public class FormatConditions : IEnumerable
    {
        internal readonly List<FormatCondition> list;
        readonly Range range;

        internal FormatConditions(List<FormatCondition> list, Range range)
        {
            this.list = list;
            this.range = range;
        }

        List<FormatCondition> Touching => list.Where(f => range.Application.Intersect(f.AppliesTo, range) != null).ToList();

        public int Count => Touching.Count;

        [System.Runtime.CompilerServices.IndexerName("_Index")]

        public dynamic this[object Index] => Touching[Convert.ToInt32(Index) - 1];

        public dynamic Item(object Index) => this[Index];

        public dynamic Add(XlFormatConditionType Type, object Operator = null, object Formula1 = null, object Formula2 = null, params object[] more)
        {
            var condition = new FormatCondition { owner = this, Type = Type, Formula1 = Formula1 as string, AppliesTo = range };
            list.Add(condition);
            return condition;
        }

        public void Delete()
        {
            foreach (var f in Touching)
                list.Remove(f);
        }

        public IEnumerator GetEnumerator() => Touching.GetEnumerator();
    }

    public class TableStyleElement
    {
        public bool HasFormat { get; set; }
        public Font Font { get; } = new Font();
        public Interior Interior { get; } = new Interior();
        public Borders Borders { get; } = new Borders();
        public dynamic StripeSize { get; set; } = 1;
    }

    public class TableStyleElements
    {
        readonly Dictionary<XlTableStyleElementType, TableStyleElement> elements = new Dictionary<XlTableStyleElementType, TableStyleElement>();

        public TableStyleElement this[XlTableStyleElementType Index]
        {
            get
            {
                TableStyleElement element;
                if (!elements.TryGetValue(Index, out element))
                    elements[Index] = element = new TableStyleElement();
                return element;
            }
        }
    }

    public class TableStyle
    {
        public string Name { get; set; }
        public TableStyleElements TableStyleElements { get; } = new TableStyleElements();
    }

    /// <summary>The table styles of a workbook; a style is made the first time it is asked for by name.</summary>
    public class TableStyles : IEnumerable
    {
        readonly List<TableStyle> styles = new List<TableStyle>();

        [System.Runtime.CompilerServices.IndexerName("_Index")]

        public dynamic this[object Index]
        {
            get
            {
                if (!(Index is string name))
                    return styles[Convert.ToInt32(Index) - 1];
                var style = styles.FirstOrDefault(s => s.Name == name);
                if (style == null)
                    styles.Add(style = new TableStyle { Name = name });
                return style;
            }
        }

        public int Count => styles.Count;

        public IEnumerator GetEnumerator() => styles.GetEnumerator();
    }

    /// <summary>The formats a range shows (here: its own formats).</summary>
    public class DisplayFormat
    {
        readonly Range range;

        internal DisplayFormat(Range range)
        {
            this.range = range;
        }

        public Font Font => range.Font;
        public Interior Interior => range.Interior;
        public Borders Borders => range.Borders;
        public dynamic NumberFormat => range.NumberFormat;
    }
}
