/*
 * Holds one vertex of a formula sub-graph: its sheet name, cell area, formula pieces and a box
 * built from the matching Excel range. The constructor keeps its own copies of the formula list
 * and the area, then looks up the range on the named sheet of the active workbook. Position, type
 * and two subtypes share one packed integer, each read and written through its own bit mask.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace PrilaNex.net
{
    class SubGraphVertex : PropertyChangedNotifier
    {
        public SubGraphVertex(string sheetName, Area area, string range, GraphEdgeType edgeType, List<FormulaSubText> formula)
        {
            SheetName = sheetName;
            Range = range;
            Foreground = Brushes.Black;
            EdgeType = edgeType;
            Formula = new List<FormulaSubText>();
            foreach (FormulaSubText i in formula)
                Formula.Add(i);
            Area = new Area(area.StartRow, area.EndRow, area.StartCol, area.EndCol);
            Microsoft.Office.Interop.Excel.Workbook activeWorkbook = ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook;
            Microsoft.Office.Interop.Excel.Range r;

            // Passes the argument area, which holds the same bounds as the copy stored above.
            CalculationHelper.GetRange((dynamic)activeWorkbook.Worksheets[(object)sheetName], area,
                out r);
            RangeBox = new SubVertRangeBox(r);
        }

        // normal property to pass custom object in constructor
        public string SheetName { get; set; }
        public string Range { get; set; }
        public GraphEdgeType EdgeType { get; private set; }
        public List<FormulaSubText> Formula { get; private set; }
        public Area Area { get; set; }
        public Brush Foreground { get; set; }
        public SubVertRangeBox RangeBox { get; set; }

        /// <summary>
        /// Bits 0-1 hold the position, bits 2-3 the type, bits 4-5 the output subtype and bits 6-8
        /// the generator subtype.
        /// </summary>
        private int displayType;
        private const int PositionMask = 0x3;
        private const int TypeMask = 0xC;
        private const int OutputSubTypeMask = 0x30;
        private const int GeneratorSubTypeMask = 0x1C0;

        public GraphVertexPosition Position { get { return (GraphVertexPosition)(displayType & PositionMask); } }
        public void ApplyPosition(GraphVertexPosition position)
        {
            // The position bits are OR-ed in and never cleared first, so applying 1 and then 2
            // leaves position 3.
            displayType = displayType | (int)position;
        }

        public GraphVertexType Type
        {
            get { return (GraphVertexType)(displayType & TypeMask); }
            // Clears the type bits, then ORs in the value. The value must already sit in bits 2-3,
            // such as 4 or 8, or it spills into the other fields.
            set { displayType = (displayType & ~TypeMask) | (int)value; }
        }
        public GraphVertexOutputSubType OutputSubType
        {
            get { return (GraphVertexOutputSubType)(displayType & OutputSubTypeMask); }
            set { displayType = (displayType & ~OutputSubTypeMask) | (int)value; }
        }
        public GraphVertexGeneratorSubType GeneratorSubType
        {
            get { return (GraphVertexGeneratorSubType)(displayType & GeneratorSubTypeMask); }
            set { displayType = (displayType & ~GeneratorSubTypeMask) | (int)value; }
        }
    }
}
