// TemplatePrint and TemplateCells, a copy of those of ExportPrint.cs: that file stays out of the build because
// its TemplatePrintArray is the twin of 006 TemplatePrintArray.cs, which is built (it also holds
// TemplateCellsArray and SpreadsheetCoreHost).
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;


namespace PrilaNex.net
{
    /// <summary>
    /// Holds one print template: where output goes, which template range and format range to copy,
    /// the sheets they live on, and the print and template conditions.
    /// </summary>
    internal class TemplatePrint
    {
        public TemplatePrint(Area print, Area templ, Area format, string templSheet,  string formatSheet,
            ExpressionValue printCondition, ExpressionValue templateCondition)
        {
            printArea = print;
            templateArea = templ;
            formatArea = format;
            templateSheetName = templSheet;
            formatAreaSheetName = formatSheet;
            printConditions = printCondition;
            templateConditions = templateCondition;
        }

        public Area printArea { get; set; }
        public Area templateArea { get; set; }
        public Area formatArea { get; set; }
        public string templateSheetName { get; set; }
        public string formatAreaSheetName { get; set; }
        public ExpressionValue printConditions { get; set; }
        public ExpressionValue templateConditions { get; set; }
    }

    /// <summary>
    /// Holds one template cell mapping: the output cells, the source template cells and their
    /// sheet, the data expression, and whether the cells are merged.
    /// </summary>
    internal class TemplateCells
    {
        public TemplateCells(Area print, Area templ, string templSheet,
            ExpressionValue data, bool merged)
        {
            printCells = print;
            templateCells = templ;
            templateCellsSheetName = templSheet;
            dataArray = data;
            isMerged = merged;
        }

        public Area printCells { get; set; }
        public Area templateCells { get; set; }
        public string templateCellsSheetName { get; set; }
        public ExpressionValue dataArray { get; set; }
        public bool isMerged { get; set; }
    }
}
