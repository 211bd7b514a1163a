// Part of the native engine stand-in: the engine's part of the add-in's exports (ExportToExcel.SK,
// ExportSheets.SK) over its model of a workbook (an EngineWorkbook: SpreadsheetCoreHost's, or the
// host's from EngineExport.Book). The export regions of the sheets exported are their formula cells:
// each becomes its current value, or with built-in formulas kept, a formula that calls no *.SK
// function stays (with its value). The stand-in calculates no format functions (FormatCellContents.SK,
// FormatBorders.SK, FormatAsTable.SK, MergeCellsIn*.SK), so a workbook's list of format operations
// (ExportFormats, the workbook's handle) is empty; the formats the host holds reach the exports
// through the package of the workbook (EngineExport.Package).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using PrilaNex.net;

namespace PrilaNex.Engine
{
    /// <summary>What the engine gives the add-in's exports for a host's workbook.</summary>
    public static class EngineExport
    {
        /// <summary>
        /// The engine's handle of the host's workbook (its model of the workbook as it is now),
        /// which is also the handle of its format operations; Free releases it.
        /// </summary>
        public static IntPtr Book(Microsoft.Office.Interop.Excel.Workbook book)
        {
            NativeEngine.Load();
            return EngineWorkbook.FromHost(book).ToHandle();
        }

        /// <summary>
        /// The package the exports read the workbook's formats from (a handle from Book or
        /// setupWorkbook): its .xlsx opened by the add-in (OpenExcelPackage; CloseExcelPackage
        /// releases it). Zero when the add-in cannot open it.
        /// </summary>
        public static IntPtr Package(IntPtr book)
        {
            var call = new object[] { EngineWorkbook.FromHandle(book).XlsxPath(NativeFunctions.TempPath), IntPtr.Zero };
            NativeEngine.Call("DataFunctions_OpenExcelPackage", call);
            return (IntPtr)call[1];
        }

        public static void Free(IntPtr book) => EngineWorkbook.Free(book);
    }

    internal static partial class NativeFunctions
    {
        internal static string TempPath => PrilaNexNative_getTempDataPath();

        class ExportRegion
        {
            public string Sheet;
            public Area Area;
            public FormulaConversionType Conversion;
            public string Formula;
            public IntPtr Value;
        }

        static readonly Regex EngineFunction = new Regex(@"(?<![\w.])(?:_xll\.)?[A-Za-z][\w.]*\.SK\s*\(", RegexOptions.IgnoreCase);

        /// <summary>The sheets a name map exports (rows: old name, new name, exported, ...) with their new names.</summary>
        static Dictionary<string, string> ExportedSheets(IntPtr sheetNames)
        {
            object[,] map = new ExpressionValue(sheetNames).GetArray();
            var sheets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int r = 0; r < map.GetLength(0); r++)
                if (map[r, 2] is bool exported && exported && map[r, 0] is string name)
                    sheets[name] = map[r, 1] as string ?? name;
            return sheets;
        }

        /// <summary>The export regions of the sheets exported: one a formula cell (see the top of the file); a handle of the list.</summary>
        static IntPtr PrilaNexNative_getExportRegions(IntPtr bookPtr, IntPtr sheetNames, ExportWorkbookType exportType)
        {
            EngineWorkbook workbook = EngineWorkbook.FromHandle(bookPtr);
            Dictionary<string, string> exported = ExportedSheets(sheetNames);
            var regions = new List<ExportRegion>();
            foreach (var (sheet, row, col, formula) in workbook.Formulas.Where(f => exported.ContainsKey(f.sheet)))
            {
                bool keep = exportType == ExportWorkbookType.BuiltinFormulas && !EngineFunction.IsMatch(MaskStrings(formula));
                IntPtr value = Create();
                new ExpressionValue(value).SetScalarValue(workbook[sheet, row, col]);
                lock (workbook.ExportValues)
                    workbook.ExportValues.Add(value);
                regions.Add(new ExportRegion { Sheet = sheet, Area = new Area(row, col), Conversion = keep ? FormulaConversionType.Reference : FormulaConversionType.Value, Formula = keep ? formula : "", Value = value });
            }
            return GCHandle.ToIntPtr(GCHandle.Alloc(regions));
        }

        static ExportRegion Region(IntPtr instance, IntPtr ptr) => ((List<ExportRegion>)GCHandle.FromIntPtr(instance).Target)[ptr.ToInt32() - 1];

        static string ExportRegions_sheetName(IntPtr instance, IntPtr ptr) => Region(instance, ptr).Sheet;

        static string ExportRegions_namedVar(IntPtr instance, IntPtr ptr) => "";

        static string ExportRegions_convertedFormula(IntPtr instance, IntPtr ptr) => Region(instance, ptr).Formula;

        static FormulaConversionType ExportRegions_conversionType(IntPtr instance, IntPtr ptr) => Region(instance, ptr).Conversion;

        /// <summary>The region's cells; its value starts at the region's first cell.</summary>
        static void ExportRegions_area(IntPtr instance, IntPtr ptr, out Area area, out int valueStartRow, out int valueStartCol)
        {
            area = Region(instance, ptr).Area;
            valueStartRow = area.StartRow;
            valueStartCol = area.StartCol;
        }

        static int ExportRegions_isArrayFormula(IntPtr instance, IntPtr ptr) => 0;

        static IntPtr ExportRegions_valuePtr(IntPtr instance, IntPtr ptr) => Region(instance, ptr).Value;

        static int ExportRegions_formatType(IntPtr instance, IntPtr ptr) => (int)CopyFormatType.None;

        static int ExportRegions_count(IntPtr instance) => ((List<ExportRegion>)GCHandle.FromIntPtr(instance).Target).Count;

        /// <summary>Each region's pointer: its place in the list (from 1).</summary>
        static void ExportRegions_get(IntPtr instance, IntPtr[] ptrArray)
        {
            for (int i = 0; i < ptrArray.Length; i++)
                ptrArray[i] = new IntPtr(i + 1);
        }

        /// <summary>Releases the list; the regions' values stay with the workbook until it is freed.</summary>
        static void ExportRegions_destroy(IntPtr instance) => GCHandle.FromIntPtr(instance).Free();

        static readonly Regex SheetReference = new Regex(@"(?<![\w.'])('(?:[^']|'')+'|[A-Za-z_][\w.]*)!");

        /// <summary>The formula with its references to the sheets exported naming their new sheets.</summary>
        static string PrilaNexNative_fixSourceFormula(IntPtr bookPtr, string sourceFormula, IntPtr sheetNameMap)
        {
            Dictionary<string, string> exported = ExportedSheets(sheetNameMap);
            return SheetReference.Replace(sourceFormula, m =>
            {
                string name = m.Groups[1].Value.StartsWith("'") ? m.Groups[1].Value.Substring(1, m.Groups[1].Value.Length - 2).Replace("''", "'") : m.Groups[1].Value;
                if (!exported.TryGetValue(name, out string newName))
                    return m.Value;
                return (Regex.IsMatch(newName, @"^[A-Za-z_][\w.]*$") ? newName : "'" + newName.Replace("'", "''") + "'") + "!";
            });
        }

        static int ExportFormats_count(IntPtr instance) => 0;

        static void ExportFormats_get(IntPtr instance, IntPtr[] ptrArray)
        {
        }

        static void ExportFormats_destroy(IntPtr instance)
        {
        }
    }
}
