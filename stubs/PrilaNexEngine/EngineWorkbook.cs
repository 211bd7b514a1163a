// Part of the native engine stand-in: the workbook SpreadsheetCoreHost.setupWorkbook opens. It is no
// calculation engine: the file is read with NPOI, each cell keeping the value saved in it (a formula
// cell its last calculated result), values set into a range replace the cells' values and are read
// back as they are, and formulas are kept as text. SaveAs writes it with its current values. The
// engine's model of the host's workbook (Excel's, for the add-in) is one too (EngineWorkbook.Host.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NPOI.SS.UserModel;
using PrilaNex.net;

namespace PrilaNex.Engine
{
    internal partial class EngineWorkbook
    {
        readonly Dictionary<string, Dictionary<(int row, int col), object>> values = new Dictionary<string, Dictionary<(int, int), object>>(StringComparer.OrdinalIgnoreCase);
        readonly IWorkbook file;

        EngineWorkbook(string path, IWorkbook file)
        {
            Path = path;
            this.file = file;
        }

        public string Path { get; }

        /// <summary>The sheets' names in the workbook's order.</summary>
        public List<string> SheetNames { get; } = new List<string>();

        /// <summary>The values the engine gave the add-in's exports of this workbook (freed with it).</summary>
        public List<IntPtr> ExportValues { get; } = new List<IntPtr>();

        /// <summary>The formula cells: sheet, 0-based row and column, the formula as written (no "=").</summary>
        public List<(string sheet, int row, int col, string formula)> Formulas { get; } = new List<(string, int, int, string)>();

        /// <summary>The workbook of the file, or null when it cannot be read.</summary>
        public static EngineWorkbook Open(string path)
        {
            IWorkbook file;
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    file = WorkbookFactory.Create(stream);
            }
            catch (Exception)
            {
                return null;
            }
            var workbook = new EngineWorkbook(path, file);
            for (int i = 0; i < file.NumberOfSheets; i++)
            {
                ISheet sheet = file.GetSheetAt(i);
                workbook.SheetNames.Add(sheet.SheetName);
                var cells = workbook.values[sheet.SheetName] = new Dictionary<(int, int), object>();
                foreach (IRow row in sheet)
                    foreach (ICell cell in row.Cells)
                    {
                        CellType type = cell.CellType;
                        if (type == CellType.Formula)
                        {
                            workbook.Formulas.Add((sheet.SheetName, cell.RowIndex, cell.ColumnIndex, cell.CellFormula));
                            type = cell.CachedFormulaResultType;
                        }
                        object value = ValueOf(cell, type);
                        if (value != null)
                            cells[(cell.RowIndex, cell.ColumnIndex)] = value;
                    }
            }
            return workbook;
        }

        static object ValueOf(ICell cell, CellType type)
        {
            switch (type)
            {
                case CellType.Numeric:
                    return cell.NumericCellValue;
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Boolean:
                    return cell.BooleanCellValue;
                case CellType.Error:
                    // Excel's error codes (#N/A is 0x2A) are the engine's error numbers less 2000.
                    return (ErrorType)(2000 + cell.ErrorCellValue);
                default:
                    return null;
            }
        }

        public bool HasSheet(string sheet) => sheet != null && values.ContainsKey(sheet);

        /// <summary>A cell's value: null for a blank, an ErrorType for an error.</summary>
        public object this[string sheet, int row, int col]
        {
            get => values[sheet].TryGetValue((row, col), out object value) ? value : null;
            set
            {
                if (value == null)
                    values[sheet].Remove((row, col));
                else
                    values[sheet][(row, col)] = value;
            }
        }

        /// <summary>The workbook with its current values (a formula cell keeps its formula, the value as its result).</summary>
        public void SaveAs(string path)
        {
            foreach (string name in SheetNames)
            {
                ISheet sheet = file.GetSheet(name);
                foreach (IRow row in sheet)
                    foreach (ICell cell in row.Cells)
                        if (this[name, cell.RowIndex, cell.ColumnIndex] == null && cell.CellType != CellType.Formula)
                            cell.SetBlank();
                foreach (var entry in values[name])
                {
                    IRow row = sheet.GetRow(entry.Key.row) ?? sheet.CreateRow(entry.Key.row);
                    ICell cell = row.GetCell(entry.Key.col) ?? row.CreateCell(entry.Key.col);
                    if (entry.Value is double number)
                        cell.SetCellValue(number);
                    else if (entry.Value is bool flag)
                        cell.SetCellValue(flag);
                    else if (entry.Value is ErrorType error && error <= ErrorType.NA)
                        cell.SetCellErrorValue((byte)(error - ErrorType.Null));
                    else
                        cell.SetCellValue(Convert.ToString(entry.Value, System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            using (var stream = File.Create(path))
                file.Write(stream);
        }

        // The handle the engine gives for a workbook.

        public IntPtr ToHandle() => GCHandle.ToIntPtr(GCHandle.Alloc(this));

        public static EngineWorkbook FromHandle(IntPtr handle) => (EngineWorkbook)GCHandle.FromIntPtr(handle).Target;

        public static void Free(IntPtr handle)
        {
            GCHandle workbook = GCHandle.FromIntPtr(handle);
            ((EngineWorkbook)workbook.Target).file?.Close();
            foreach (IntPtr value in ((EngineWorkbook)workbook.Target).ExportValues)
                NativeFunctions.Destroy(value);
            workbook.Free();
        }
    }
}
