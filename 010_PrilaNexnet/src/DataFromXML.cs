/*
 * Reads a workbook saved as XML Spreadsheet 2003 and offers the same cell visitor and enumerator
 * as the POI reader. Each constructor reads the whole file as text, parses it into an XDocument
 * and selects a Worksheet element by first position, Name attribute or 1-based position. Rows and
 * cells take positions that grow by one from the previous element unless an ss:Index attribute
 * sets them. Callers always receive 0-based row and column numbers. Typed Data elements become
 * numbers, OLE Automation dates, booleans, strings or error codes.
 */
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace PrilaNex.net
{
    internal class DataFromXML : IDataFromX
    {
        #region Properties
        private XDocument Doc { get; }

        private XElement _Sheet = null;
        /// <summary>
        /// ActualSheetName comes from the worksheet's Name attribute.
        /// </summary>
        private XElement Sheet
        {
            get => _Sheet;
            set
            {
                _Sheet = value;
                ActualSheetName = Sheet?.Attribute(ss + "Name").Value;
            }
        }

        public string ActualSheetName { get; private set; } = null;

        private string FileName { get; }

        public object SheetNameOrIndex { get; }
        /// <summary>
        /// Every element and attribute lookup is qualified with this namespace; unqualified names
        /// would not match the document's elements.
        /// </summary>
        XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
        #endregion

        #region Ctors
        internal DataFromXML(IDataFromExcelImpl instance, string fileName)
        {
            FileName = fileName;
            SheetNameOrIndex = 1;

            // FileShare.ReadWrite lets the file be read while another process has it open for
            // writing.
            FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var reader = new StreamReader(fs);
            string Filexml = reader.ReadToEnd();
            reader.Close();
            Doc = XDocument.Parse(Filexml);
            // With no Worksheet element, First throws InvalidOperationException.
            Sheet = Doc.Descendants().First(x => x.Name == ss + "Worksheet");
            fs.Close();
        }

        internal DataFromXML(IDataFromExcelImpl instance, string fileName, string sheetName)
        {
            FileName = fileName;
            SheetNameOrIndex = sheetName;

            FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var reader = new StreamReader(fs);
            string Filexml = reader.ReadToEnd();
            reader.Close();
            Doc = XDocument.Parse(Filexml);
            // The name must match the Name attribute exactly, case included. No match makes First
            // throw InvalidOperationException.
            Sheet = Doc.Descendants().First(x => x.Name == ss + "Worksheet" && x.Attribute(ss + "Name")?.Value == sheetName);
            fs.Close();
        }

        internal DataFromXML(IDataFromExcelImpl instance, string fileName, int sheetIndex)
        {
            FileName = fileName;
            SheetNameOrIndex = sheetIndex;

            FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var reader = new StreamReader(fs);
            string Filexml = reader.ReadToEnd();
            reader.Close();
            Doc = XDocument.Parse(Filexml);
            // The query is lazy, so Count and ElementAt each walk the descendants again. With 3
            // sheets, index 2 selects ElementAt(1).
            var sheets = Doc.Descendants().Where(x => x.Name == ss + "Worksheet");
            if (sheetIndex < 1 || sheetIndex > sheets.Count())
            {
                throw new FunctionStatusException(
                    -21003,
                    string.Format("Sheet {0} does not exist in file {1}", SheetNameOrIndex, FileName),
                    ErrorType.NULL_ERROR
                );
            }

            Sheet = sheets.ElementAt(sheetIndex - 1);
            fs.Close();
        }

        #endregion

        /// <summary>
        /// Numeric text is read as a number; other text, such as a Date cell's ISO date-time, is
        /// read as a date and returned as an OLE Automation date.
        /// </summary>
        private double ParseNumberOrDate(string text)
        {
            // AllowThousands with the invariant culture reads "1,234.5" as 1234.5. Text that is
            // not a number goes to DateTime.Parse, which throws on unparsable text.
            if (double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double number)) return number;
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.None).ToOADate();
        }

        /// <summary>
        /// Maps spreadsheet error text to error codes, with "#GETTING_DATA" becoming the no-value
        /// code. Unrecognised text throws NotImplementedException, which GetCellInfo wraps as
        /// status -21006.
        /// </summary>
        private object FromErrorString(string errorStr)
        {
            switch (errorStr)
            {
                case "#NULL!":
                    return ErrorType.NULL_ERROR.ToErrorCode();
                case "#DIV/0!":
                    return ErrorType.DIV0_ERROR.ToErrorCode();
                case "#VALUE!":
                    return ErrorType.VALUE_ERROR.ToErrorCode();
                case "#REF!":
                    return ErrorType.REF_ERROR.ToErrorCode();
                case "#NAME?":
                    return ErrorType.NAME_ERROR.ToErrorCode();
                case "#NUM!":
                    return ErrorType.NUM_ERROR.ToErrorCode();
                case "#N/A":
                    return ErrorType.NA_ERROR.ToErrorCode();
                case "#GETTING_DATA":
                    return ErrorType.NOVALUE_ERROR.ToErrorCode();
                default:
                    throw new NotImplementedException(); // Shouldn't happen
            }
        }

        /// <summary>
        /// cell.Value is the concatenated text of all its descendants. A cell with no Data child or
        /// no Type attribute returns that text as a string. For Boolean, only "1" is true, and any
        /// other text is false.
        /// </summary>
        private object GetValue(XElement cell)
        {
            if (cell == null || cell.Value == null) return null;
            var value = cell.Value;
            XElement data = cell.Descendants().FirstOrDefault(c => c.Name == ss + "Data");
            if (data == null) return value;
            var attr = data.Attribute(ss + "Type");
            if (attr == null || string.IsNullOrEmpty(attr.Value)) return value;
            switch (attr.Value)
            {
                case "Boolean":
                    return value == "1";
                case "Number":
                case "Date":
                case "DateTime":
                    return ParseNumberOrDate(value);
                case "Error":
                    return FromErrorString(value);
                case "String":
                    return value;
                default:
                    return null;            // Not a known cell type
            }
        }

        /// <summary>
        /// String values serve as their own text, and other values go through CellValueFormatter.
        /// Parse failures and other non-status exceptions become -21006 naming the file and sheet,
        /// while a FunctionStatusException passes through unchanged.
        /// </summary>
        private void GetCellInfo(XElement cell, out object value, out string valText)
        {
            try
            {
                value = GetValue(cell);
                valText = value as string;
                if (valText == null)
                    valText = CellValueFormatter.CellValueToStr(value);
            }
            catch (Exception ex) when (!(ex is FunctionStatusException))
            {
                throw new FunctionStatusException(
                    -21006,
                    string.Format("Cell in file {0}, sheet {1} could not be read", StructuredMessage.FilePath(FileName), SheetNameOrIndex),
                    ErrorType.VALUE_ERROR
                );
            }
        }

        /// <summary>
        /// ExcelCellAddress is 1-based, so "B3" becomes (2, 1).
        /// </summary>
        private Tuple<int, int> ParseCellReference(string cellRef)
        {
            var addr = new OfficeOpenXml.ExcelCellAddress(cellRef);
            return Tuple.Create(addr.Row - 1, addr.Column - 1);
        }

        /// <summary>
        /// Running 1-based row and column positions, reset at the start of each VisitCells pass.
        /// </summary>
        private int CurrentRowIndex { get; set; }
        private int CurrentColIndex { get; set; }

        public void VisitCells(bool loadSharedStrings, Func<int, VisitCommand> beforeRow, Func<int, int, object, string, VisitCommand> cellVisitor, Func<int, VisitCommand> afterRow)
        {
            CurrentRowIndex = 0;
            foreach (XElement row in Sheet.Descendants().Where(x => x.Name == ss + "Row"))
            {
                // Counts every descendant, so any child element makes the row non-empty.
                int cellCount = row.Descendants().Count();
                string rowIndex = row.Attribute(ss + "Index")?.Value;
                CurrentRowIndex++;
                // ss:Index is an absolute 1-based position. After Index="5", the next two rows
                // without Index become 6 and 7.
                if (!string.IsNullOrEmpty(rowIndex)) CurrentRowIndex = (int)ParseNumberOrDate(rowIndex);
                // An empty row is counted, then skipped.
                if (cellCount == 0) continue;

                // Callbacks receive 0-based indices. NEXT_ROW skips the row together with its
                // afterRow call.
                VisitCommand visitCommand = beforeRow(CurrentRowIndex - 1);
                if (visitCommand == VisitCommand.ABORT) break;
                if (visitCommand == VisitCommand.NEXT_ROW) continue;

                if (row == null) continue;

                CurrentColIndex = 0;
                foreach (XElement cell in row.Descendants().Where(x => x.Name == ss + "Cell"))
                {
                    string colIndex = cell.Attribute(ss + "Index")?.Value;
                    CurrentColIndex++;
                    // Cells Cell, Cell Index="4", Cell get positions 1, 4 and 5, reported as 0, 3
                    // and 4.
                    if (!string.IsNullOrEmpty(colIndex)) CurrentColIndex = (int)ParseNumberOrDate(colIndex);

                    if (cell == null) continue;
                    var value = GetValue(cell);
                    // Here a GetValue failure propagates as is, whereas GetCells wraps it through
                    // GetCellInfo.
                    var valText = CellValueFormatter.CellValueToStr(value);

                    visitCommand = cellVisitor(CurrentRowIndex - 1, CurrentColIndex - 1, value, valText);
                    // ABORT returns without afterRow; NEXT_ROW ends the row, and afterRow still
                    // runs.
                    if (visitCommand == VisitCommand.ABORT) return;
                    if (visitCommand == VisitCommand.NEXT_ROW) break;

                }
                visitCommand = afterRow(CurrentRowIndex - 1);
                if (visitCommand == VisitCommand.ABORT) break;
            }
        }

        private struct CellInfo
        {
            public int RowIndex { get; set; }
            public int ColIndex { get; set; }
            public object Value { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// Uses the same position rules as VisitCells but with local counters, so it does not touch
        /// CurrentRowIndex or CurrentColIndex. SkipRow is cleared per row and read after each yield
        /// to stop yielding the rest of that row.
        /// </summary>
        public IEnumerable<XCellInfo> GetCells(bool loadSharedStrings)
        {
            XCellInfo cellInfo = new XCellInfo();
            int rowIndex = 0;
            foreach (XElement row in Sheet.Descendants().Where(x => x.Name == ss + "Row"))
            {
                int cellCount = row.Descendants().Count();
                string rowIndexAttr = row.Attribute(ss + "Index")?.Value;
                rowIndex++;
                if (!string.IsNullOrEmpty(rowIndexAttr)) rowIndex = (int)ParseNumberOrDate(rowIndexAttr);
                if (cellCount == 0) continue;

                cellInfo.Row = rowIndex - 1;
                int colIndex = 0;
                cellInfo.SkipRow = false;
                foreach (XElement cell in row.Descendants().Where(x => x.Name == ss + "Cell"))
                {
                    string colIndexAttr = cell.Attribute(ss + "Index")?.Value;
                    colIndex++;
                    if (!string.IsNullOrEmpty(colIndexAttr)) colIndex = (int)ParseNumberOrDate(colIndexAttr);
                    cellInfo.Col = colIndex - 1;

                    // Values and text are written straight into cellInfo, and a read failure
                    // surfaces as status -21006.
                    GetCellInfo(cell, out cellInfo.Value, out cellInfo.Text);
                    yield return cellInfo;
                    if (cellInfo.SkipRow) break;
                }
            }
        }

        /// <summary>
        /// Names are listed in document order.
        /// </summary>
        public List<string> GetSheetNames()
        {
            return Doc.Descendants().Where(x => x.Name == ss + "Worksheet")
                  .Select(s => s.Attribute(ss + "Name").Value)
                  .ToList();
        }
        /// <summary>
        /// Nothing to release, because each constructor closes its file before returning.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
