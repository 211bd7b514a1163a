/*
 * Represents one named variable reported by the native region list, together with the formula text
 * for that name read from the active Excel workbook. The constructor copies the sheet, name and
 * four flags, then looks the name up straight away. An empty sheet means a workbook-level name: it
 * is shown as "Work Book" and read from the workbook's Names, while any other sheet is read from
 * that worksheet's Names.
 */
using System;

using Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    class NamedVar
    {
        private NamedVarsRegions parent;
        public NamedVar(NamedVarsRegions parent, string sheet, string namedVar, bool isError,
            bool hasConstant, bool isUsed, bool isCircular)
        {
            this.parent = parent;
            if (String.IsNullOrEmpty(sheet))
                SheetName = "Work Book";
            else
                SheetName = sheet;
            
            NamedVariable = namedVar;
            // This call must come after SheetName is assigned, because the worksheet branch of
            // GetNamedVariable reads the SheetName property, not its sheetName argument.
            Formula = GetNamedVariable(sheet, namedVar);
            IsUsed = isUsed;
            HasConstant = hasConstant;
            IsError = isError;
            IsCircular = isCircular;
        }

        public string GetNamedVariable(string sheetName, string namedVar)
        {
            Microsoft.Office.Interop.Excel.Application app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            if (String.IsNullOrEmpty(sheetName))
                return app.ActiveWorkbook.Names.Item(namedVar).Value;
            else
            {
                // The sheet is found by the SheetName property, so for a sheet "Sheet1" the name
                // is read from Sheet1's own Names collection.
                Worksheet ws = app.ActiveWorkbook.Worksheets[SheetName] as Worksheet;
                return ws.Names.Item(namedVar).Value;
            }
        }
        public string SheetName { get; private set; }
        public string NamedVariable { get; private set; }
        public string Formula { get; private set; }
        public bool IsUsed { get; private set; }
        public bool HasConstant { get; private set; }
        public bool IsError { get; private set; }
        public bool IsCircular { get; private set; }
    }
}
