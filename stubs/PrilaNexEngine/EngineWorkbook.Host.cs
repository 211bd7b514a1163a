// Part of the native engine stand-in: its model of the host's workbook (Excel's, the in-memory Excel
// of stubs/ExcelInterop in examples/ExcelHost), as an EngineWorkbook: the sheets, each used cell's
// value (errors as ErrorType) and the formula cells. The add-in's exports read the workbook's formats
// from an .xlsx: the engine writes one from the host's workbook with EPPlus (each used cell's value,
// formula, number format, font, fill and borders, and the merged areas).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using PrilaNex.net;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.Engine
{
    internal partial class EngineWorkbook
    {
        Excel.Workbook host;

        /// <summary>The engine's model of the host's workbook as it is now.</summary>
        public static EngineWorkbook FromHost(Excel.Workbook book)
        {
            var workbook = new EngineWorkbook(book.FullName, null) { host = book };
            foreach (Excel.Worksheet sheet in book.Worksheets)
            {
                workbook.SheetNames.Add(sheet.Name);
                var cells = workbook.values[sheet.Name] = new Dictionary<(int, int), object>();
                ForEachUsedCell(sheet, (row, col, cell) =>
                {
                    if (cell.Formula is string formula && formula.StartsWith("="))
                        workbook.Formulas.Add((sheet.Name, row - 1, col - 1, formula.Substring(1)));
                    object value = cell.Value2;
                    if (ErrorTypeMethods.ToErrorType(value) != ErrorType.None)
                        value = ErrorTypeMethods.ToErrorType(value);
                    if (value != null)
                        cells[(row - 1, col - 1)] = value;
                });
            }
            return workbook;
        }

        static void ForEachUsedCell(Excel.Worksheet sheet, Action<int, int, Excel.Range> action)
        {
            Excel.Range used = sheet.UsedRange;
            for (int row = used.Row; row < used.Row + used.Rows.Count; row++)
                for (int col = used.Column; col < used.Column + used.Columns.Count; col++)
                    action(row, col, sheet.Cells[row, col]);
        }

        /// <summary>The workbook as an .xlsx the add-in's exports open: its file, or for the host's workbook the engine's copy in the folder.</summary>
        public string XlsxPath(string folder)
        {
            if (host == null)
                return Path;
            string path = System.IO.Path.Combine(folder, "export_" + Guid.NewGuid().ToString("N") + ".xlsx");
            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                foreach (Excel.Worksheet hostSheet in host.Worksheets)
                {
                    ExcelWorksheet sheet = package.Workbook.Worksheets.Add(hostSheet.Name);
                    var merged = new HashSet<string>();
                    ForEachUsedCell(hostSheet, (row, col, cell) =>
                    {
                        ExcelRange target = sheet.Cells[row, col];
                        object value = this[hostSheet.Name, row - 1, col - 1];
                        target.Value = ExportSheetsImpl.EPPlusValue(IntPtr.Zero, value is ErrorType error ? error.ToErrorWrapper() : value, 0);
                        if (cell.Formula is string formula && formula.StartsWith("="))
                            target.Formula = formula.Substring(1);
                        target.Style.Numberformat.Format = (string)cell.NumberFormat;
                        Excel.Font font = cell.Font;
                        target.Style.Font.Bold = Convert.ToBoolean(font.Bold);
                        target.Style.Font.Italic = Convert.ToBoolean(font.Italic);
                        if (Convert.ToInt32(font.Color) != 0)
                            target.Style.Font.Color.SetColor(FromBgr(font.Color));
                        Excel.Interior interior = cell.Interior;
                        if (Convert.ToInt32(interior.Pattern) != (int)Excel.Constants.xlNone || Convert.ToInt32(interior.Color) != 0xFFFFFF)
                        {
                            target.Style.Fill.PatternType = ExcelFillStyle.Solid;
                            target.Style.Fill.BackgroundColor.SetColor(FromBgr(interior.Color));
                        }
                        SetBorder(target.Style.Border.Left, cell.Borders[Excel.XlBordersIndex.xlEdgeLeft]);
                        SetBorder(target.Style.Border.Top, cell.Borders[Excel.XlBordersIndex.xlEdgeTop]);
                        SetBorder(target.Style.Border.Right, cell.Borders[Excel.XlBordersIndex.xlEdgeRight]);
                        SetBorder(target.Style.Border.Bottom, cell.Borders[Excel.XlBordersIndex.xlEdgeBottom]);
                        if (Convert.ToBoolean(cell.MergeCells) && merged.Add(cell.MergeArea.get_Address()))
                            sheet.Cells[cell.MergeArea.get_Address(false, false)].Merge = true;
                    });
                }
                package.Save();
            }
            return path;
        }

        /// <summary>Excel's colour number (blue, green, red from the high byte down).</summary>
        static Color FromBgr(object color)
        {
            int bgr = Convert.ToInt32(color);
            return Color.FromArgb(bgr & 0xFF, (bgr >> 8) & 0xFF, (bgr >> 16) & 0xFF);
        }

        static void SetBorder(ExcelBorderItem target, Excel.Border border)
        {
            if (Convert.ToInt32(border.LineStyle) == (int)Excel.XlLineStyle.xlLineStyleNone)
                return;
            int weight = Convert.ToInt32(border.Weight);
            target.Style = weight == 1 ? ExcelBorderStyle.Hair : weight == -4138 ? ExcelBorderStyle.Medium : weight == 4 ? ExcelBorderStyle.Thick : ExcelBorderStyle.Thin;
            target.Color.SetColor(FromBgr(border.Color));
        }
    }
}
