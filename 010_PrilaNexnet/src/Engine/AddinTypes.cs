using OfficeOpenXml;
using Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    /// <summary>A format copied onto the cells of an exported sheet.</summary>
    internal interface IFormatPattern
    {
        void SetStyle(ExcelRange range);
    }

    /// <summary>Handlers of ExcelEventHandlers.SheetSelectionChanged: the sheet and the new selection.</summary>
    internal delegate void SheetSelectionChangedHandler(object Sh, Range Target);

    /// <summary>One run of a formula's text, with the colour index its references are shown in.</summary>
    public class FormulaSubText
    {
        public string Text { get; set; }
        public int ColorIndex { get; set; }
    }
}
