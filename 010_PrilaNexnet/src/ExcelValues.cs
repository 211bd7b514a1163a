/*
 * Presents an Excel range as a read-only grid of display strings for the data-import dialog. The
 * constructor copies the range into a string array and then builds the context's column list,
 * adding one entry per sheet column plus four special fields. Grid callbacks read that array and
 * the shared context, and selecting or double-clicking a cell updates the context's import
 * columns. Those two callbacks also scroll the current dialog's column list, assuming it is a
 * DataFromExcelWindow.
 */
using PrilaNex.AppModel;
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using XL = Microsoft.Office.Interop.Excel;
using System.Security.Policy;
using System.Runtime.CompilerServices;

namespace PrilaNex.net
{
    class ExcelValues : ValuesGridSource
    {
        DataFromExcelContext context;
        string[,] arr;
        XL.Range range;
        int rows, columns;

        public ExcelValues(object values, DataFromExcelContext context)
        {
            this.context = context;

            // With null values, rows and columns stay 0 and arr stays null, so the getters return
            // empty strings and the column list is left untouched.
            if (values != null)
            {
                PopulateArray(values);
                context.OnColumnsChanged();
            }
        }

        private void UpdateColumnInfos()
        {
            context.ColumnInfos.Clear();

            // Non-columnar data leaves ColumnInfos empty and does not set ColumnMappingChanged.
            if (!context.IsDataColumnar)
            {
                return;
            }

            // Add column items for the regular columns.
            for (var c = 0; c < columns; c++)
            {
                // Without headers a column is named by its 1-based position, so index 0 becomes
                // "1"; with headers, the text from the first row is used.
                var header = !context.IsHeadersChecked ? (c + 1).ToString(CultureInfo.InvariantCulture) : GetColumnHeader(c);
                var match = !context.IsHeadersChecked ? "Number" : "Full";

                context.ColumnInfos.Add(new DataFromXFunctionContext.ColumnInfo
                {
                    Header = header,
                    MatchText = header,
                    MatchType = match
                });
            }

            // Add the special fields that can be selected.
            var specialColumn = new string[] { "row", "sheetname", "filename", "filepath" };
            foreach (string col in specialColumn)
            {
                context.ColumnInfos.Add(new DataFromXFunctionContext.ColumnInfo
                {
                    Header = col,
                    MatchType = col,
                    MatchText = ""
                });
            }

            // This is set only after both the sheet columns and the special fields have been
            // added.
            context.ColumnMappingChanged = true;
        }

        private void PopulateArray(object values)
        {
            range = values as XL.Range;
            columns = range.Columns.Count;
            rows = range.Rows.Count;
            // Values are cached in one pass from the range, so later cells are read from the cache
            // rather than one at a time through Excel.
            var sourceCache = new ExpressionValue(rows, columns, false, false);
            sourceCache.CopyFromRange(range);
            arr = new string[rows, columns];
            for (var i = 0; i < rows; i++)
            {
                for (var j = 0; j < columns; j++)
                {
                    // When headers are on, the first row keeps the cell's visual text instead of
                    // the formatted cached value.
                    if (i == 0 && context.IsHeadersChecked)
                    {
                        arr[i, j] = CalculationHelper.CellRangeToVisualStr(range.Cells[i + 1, j + 1] as XL.Range);
                        continue;
                    }

                    arr[i, j] = PrilaNex.AppModel.CellValueFormatter.CellValueToStr(sourceCache.GetArrayCellValue(i, j));
                }
            }

            // This must run after arr is filled, because header names are read from its first row.
            UpdateColumnInfos();
        }

        public override int Rows { get { return rows; } }
        public override int Columns { get { return columns; } }
        public string GetColumnHeader(int col)
        {
            if (arr == null)
            {
                return string.Empty;
            }
            return PrilaNex.AppModel.CellValueFormatter.CellValueToStr(arr[0, col]);
        }

        public override string GetRowName(int row)
        {
            return null;
        }

        public override bool ShowDropDownForHeader(int row)
        {
            return false;
        }

        public string GetColumnRef(int col)
        {
            if (arr == null)
            {
                return string.Empty;
            }

            try
            {
                // Resizing to one cell gives the range's top-left cell; its 1-based Column minus 1
                // is the offset added to the 0-based col, so a range starting in column 3 maps col
                // 1 to 3.
                var resize = range.Resize[1, 1];
                int firstColumnOffset = resize.Column - 1;
                return "Column " + MiscHelper.ColumnNumberToString(firstColumnOffset + col);
            }
            catch
            {
                return string.Empty;
            }
        }

        public override string GetColumnName(int col)
        {
            return GetColumnRef(col);
        }

        public override string GetFormattedValue(int row, int col)
        {
            if (arr == null)
            {
                return string.Empty;
            }
            return arr[row, col];
        }

        public override bool IsReference
        {
            get { return false; }
        }

        public override string SeparatorText
        {
            get { return "Data"; }
        }

        public override int HeaderLikeRows
        {
            get 
            {
                // An empty range has no header row, even when headers are checked.
                if (rows == 0)
                {
                    return 0;
                }
                return context.IsHeadersChecked ? 1 : 0;
            }
        }

        public override bool IsDisplayed(int col)
        {
            // An empty search shows every column; otherwise a case-insensitive substring match is
            // made against the column's header.
            if (context.SearchColumn == "")
            {
                return true;
            }

            if (context.ColumnInfos[col].Header.IndexOf(context.SearchColumn, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            return false;
        }

        public override void SetSelectedCell(int row, int col)
        {
            if (col < 0)
            {
                return;
            }

            context.UpdateColumnMapping();
            // ToList forces the lazy Select to run, clearing every import column's selection flag.
            context.ImportColumns.Select(c => { c.IsSelected = false; return c; }).ToList();

            bool first = true;
            // Columns with no mapping entry are left with nothing selected.
            if (col >= context.SourceColumnMapping.Count)
            {
                return;
            }
            foreach (var destCol in context.SourceColumnMapping[col])
            {
                // Only the first mapped destination is scrolled into view, while all of them
                // become selected.
                if (first)
                {
                    (PrilaNexWindow.CurrentDialog as DataFromExcelWindow).ColumnSpecs.ScrollIntoView(context.ImportColumns[destCol]);
                }
                first = false;
                context.ImportColumns[destCol].IsSelected = true;
            }
        }

        public override void OnDoubleClick(int row, int col)
        {
            // After the column is added, the view scrolls to the last entry in ImportColumns.
            context.OnAddSelectedColumn(null, context.ColumnInfos[col]);
            (PrilaNexWindow.CurrentDialog as DataFromExcelWindow).ColumnSpecs.ScrollIntoView(context.ImportColumns.Last());
        }
    }
}
