/*
 * Presents an Excel range as a grid for choosing how its columns are exported. The grid has two
 * extra rows on top, a header row and an editable format row, followed by the range's own rows.
 * The constructor rebuilds the context's column list against the current range. Existing column
 * settings are matched by header text, or by position when headers were auto-created, and their
 * relative display order is kept. Column checkboxes, format edits and display-index changes are
 * written straight into the shared context, which is then notified.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using PrilaNex.AppModel;
using System.Xml.Linq;
using static PrilaNex.net.ExportRowsContext;

namespace PrilaNex.net {
    // Data source for DataGrid
    class ExportedValues : ValuesGridSource {
        /// <summary>
        /// Shared with the caller; its ColumnInfos list is cleared and refilled by the constructor
        /// and changed by the setters below.
        /// </summary>
        ExportRowsContext context;
        Excel.Range values;
        /// <summary>
        /// Grid row count, which includes the header and format rows; it stays 0 when the range has
        /// no value.
        /// </summary>
        int rows;
        int columns;

        public ExportedValues(Excel.Range values, ExportRowsContext context) {
            this.context = context;
            this.values = values;

            // Detach the context columns from references.
            List<ColumnInfo> allCols;
            // Snapshot in the previous column order, used for matching by position when headers
            // were auto-created.
            List<ColumnInfo> sourceCols = context.ColumnInfos.OrderBy(oi => oi.OriginalIndex).ToList();
            // A non-negative OriginalIndex on the first entry shows the list was built before, so
            // the entries are taken in their previous display order.
            if (context.ColumnInfos.Count > 0 && context.ColumnInfos[0].OriginalIndex >= 0)
                allCols = context.ColumnInfos.OrderBy(oi => oi.DisplayIndex).ToList();
            else
                allCols = context.ColumnInfos.ToList();

            // -1 marks an entry as not yet claimed by a column of the new range.
            foreach (var ci in allCols)
                ci.OriginalIndex = -1;

            bool autoCreatedHeaders = allCols.Count > 0 && string.IsNullOrEmpty(allCols[0].Header);

            if (values.Value2 != null) {
                columns = values.Columns.Count;
                // Two extra grid rows for the header and format rows.
                rows = 2 + values.Rows.Count;

                context.ColumnInfos.Clear();

                for (int col = 0; col < columns; col++) {
                    // Header for column
                    string header;
                    if (context.ExportSpecificColumns && context.ExportByColumnNumber)
                        header = "Column " + (col + 1);
                    else
                        header = GetColumnHeader(col);

                    // Try to find column info with the label
                    ColumnInfo info;
                    // Matching by header takes only unclaimed entries, so two columns with the
                    // same header claim two different entries in turn.
                    if (autoCreatedHeaders)
                        info = sourceCols.ElementAtOrDefault(col);
                    else
                        info = allCols.FirstOrDefault(o => o.Header == header && o.OriginalIndex == -1);

                    if (info == null) {
                        // New, try to guess format
                        string format = CalculationHelper.GetSimplifiedFormat(values.Cells[context.HeadersValue == ExportRowsContext.X.Selected ? 2 : 1, col + 1] as Excel.Range);
                        info = new ColumnInfo() {
                            Export = context.IsNew,
                            Format = format ?? ""
                        };
                    }

                    // Claims the entry, so it can't be matched again and survives the filter
                    // below.
                    info.DisplayIndex = info.OriginalIndex = col;
                    info.Header = header;

                    context.ColumnInfos.Add(info);
                }

                // Keeps only the previous entries that were matched, still in their old display
                // order.
                allCols = allCols.Where(o => o.OriginalIndex >= 0).ToList();

                var displayIndexes = allCols.Select(o => o.OriginalIndex).ToList();
                displayIndexes.Sort();

                // Hands out the matched columns' sorted positions in their old display order. If B
                // showed before A and now B is column 1 and A column 0, B gets display index 0 and
                // A gets 1.
                for (int colId = 0; colId < allCols.Count; colId++) {
                    allCols[ colId ].DisplayIndex = displayIndexes[colId];
                }

                context.OnColumnsChanged();
            }
        }

        public override int Rows => rows;
     
        public override int Columns => columns;

        public string GetColumnHeader(int col) {
            // Without headers the name is generated from the column number. Otherwise the text
            // comes from the first row of the range, using 1-based indexes, or from the single
            // value when the range is one cell.
            if (context.HeadersValue == ExportRowsContext.X.Unchecked)
                return "Column " + (col + 1).ToString(CultureInfo.InvariantCulture);
            else {
                var cat = values.Value2;

                if (cat is object[,])
                    return CellValueFormatter.CellValueToStr( ( (object[,]) cat)[1, col + 1] );
                else
                    return CellValueFormatter.CellValueToStr( cat );
            }
        }

        public override string GetColumnName(int col) {
            // Both branches yield "Column n" with n = col + 1.
            string header = GetColumnHeader(col);

            if (context.HeadersValue == ExportRowsContext.X.Unchecked)
                return header;
            else
                return "Column " + ( col + 1 ).ToString( CultureInfo.InvariantCulture );
        }

        public override string GetFormattedValue(int row, int col) {
            if (row == 0)               // Header 
                return GetColumnHeader(col);
            else if (row == 1)          // Format
                return context.ColumnInfos[col].Format;

            // Grid row 2 maps to range row 1, because the range's Cells are 1-based.
            row--;
            return CalculationHelper.CellRangeToVisualStr(values.Cells[row, col + 1]);
        }

        public override string GetRowName(int row) {
            if (row == 0)           // Header 
                return "Header";
            else if (row == 1)      // Format
                return "Formats";

            // Grid row 2 is labelled "1", matching the range row it shows.
            return ( row - 1 ).ToString( CultureInfo.InvariantCulture );
        }

        public override bool IsReference => false;

        public override bool CheckBoxesInHeaders => context.ExportSpecificColumns;

        public override bool IsHeaderChecked(int col) {
            return context.ColumnInfos[col].Export;
        }

        public override void SetHeaderChecked(int col, bool value) {
            context.ColumnInfos[ col ].Export = value;
            context.OnColumnsChanged();
        }

        public override string GetLongestRowName() => "Formats";

        /// <summary>
        /// Only the format row (row 1) is editable.
        /// </summary>
        public override bool IsCellReadOnly(int row, int col) => row == 0 || row > 1;

        /// <summary>
        /// Two header-like rows are reported only when the range had data.
        /// </summary>
        public override int HeaderLikeRows => rows == 0 ? 0 : 2;

        public override string SeparatorText => "Exported Data";

        public override void AddItemsToDropDown(int row, int col, System.Collections.IList list) {
            // Only the format row is editable, so only it gets a list of choices
            list.Clear();

            string value = GetFormattedValue(row, col);
            // When the format row has no value, the first choice is used, so nothing extra is
            // added.
            if (row == 1) {
                list.Add("m/d/yyyy");
                list.Add("d/m/yyyy");

                if (value == null)
                    value = list[0] as string;
            }

            // Still not found, so add it.
            if (value == null || !list.Contains(value))
                list.Add(value);
        }

        public override void SetValue(int row, int col, Object value) {
            if (row == 1) {
                // A null value is stored as an empty format.
                context.ColumnInfos[col].Format = value as string ?? "";
                context.UpdateCalcPreviewAndFormula();
            }
        }

        public override int GetDisplayIndex(int col) {
            return context.ColumnInfos[col].DisplayIndex;
        }
        public override void SetDisplayIndex(int col, int index) {
            context.ColumnInfos[col].DisplayIndex = index;
            context.OnColumnsChanged();
        }

        public override bool IsRowVisible(int row) {
            // The header row is hidden when headers are unchecked in the context.
            return !(row == 0 && !context.IsHeadersChecked);
        }

        public override bool ShowDropDownForHeader(int row) => row != 0;

        public override bool IsBold(int row) {
            if (context.ExportSpecificColumns) {
                // Row -1 is bold when exporting specific columns but not by name, and row 0 is
                // bold when exporting by name.
                if (row == -1 && !context.ExportByColumnName)
                    return true;
                else if (row == 0 && context.ExportByColumnName)
                    return true;
            }
            return false;
        }
    }
}
