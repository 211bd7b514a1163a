/*
 * Adapts an ExpressionValue result and a TextToColumnsContext into a grid source. The first four
 * rows hold editable per-column settings (pattern or header, format, blank default, error value),
 * and the rows after them show the data. The constructor rebuilds context.ColumnInfos with one
 * entry per grid column, reusing old entries where it can, and then raises OnColumnsChanged. Every
 * later read or write indexes context.ColumnInfos by grid column. Pattern edits schedule a preview
 * and formula update on the dispatcher.
 */
using PrilaNex.AppModel;
using System.Collections;
using System.Linq;
using System.Windows.Threading;
using System;
using System.Collections.Generic;
using System.Globalization;
namespace PrilaNex.net
{
   
    class ColumnsValues : ValuesGridSource
    {
        TextToColumnsContext context;
        ExpressionValue arr;
        int rows;
        int columns;
        public ColumnsValues(object values, TextToColumnsContext context)
        {
            this.context = context;
            List<TextToColumnsContext.ColumnInfo> colInfos;
            // A non-negative OriginalIndex on the first entry means a previous build has already
            // numbered the list, so old entries are taken in DisplayIndex order to carry the
            // user's column ordering forward.
            if (context.ColumnInfos.Count > 0 && context.ColumnInfos[0].OriginalIndex >= 0)
            {
                colInfos = context.ColumnInfos.OrderBy(oi => oi.DisplayIndex).ToList();
            }
            else
            {
                //マッチした順
                colInfos = context.ColumnInfos.ToList();
            }
            // Marks every old entry as unclaimed. The header lookup below only accepts entries
            // still at -1, so each old entry is reused at most once.
            foreach(var oi in colInfos)
            {
                oi.OriginalIndex = -1;
            }
            // In regex mode, or when headers are empty, old entries are matched to columns by
            // position instead of by header text.
            var optionalHeader = context.UseRegex || colInfos.Count > 0 && string.IsNullOrEmpty(colInfos[0].Header);
            arr = values as ExpressionValue;
            if (arr != null)
            {
                // Out-of-range column numbers add extra columns after the array's own columns, and
                // HeaderLikeRows adds the four settings rows. For example, a 10x3 array with two
                // out-of-range numbers gives 5 columns and 14 rows.
                columns = arr.Cols + context.OutOfRangeColNumbers.Count;
                rows = arr.Rows + HeaderLikeRows;
                context.ColumnInfos.Clear();
                for (int col = 0; col < columns; col++)
                {
                    string header;
                    if (!context.ImportSpecificColumns)
                    {
                        header = GetColumnHeader(col);
                    }
                    else
                    {
                        var columnNumber = GetOutOfRangeColNumber(col);
                        header = columnNumber.ToString(CultureInfo.InvariantCulture);
                    }
                    var oi = optionalHeader ? colInfos.ElementAtOrDefault(col) : colInfos.FirstOrDefault(o => o.Header == header && o.OriginalIndex == -1) ;
                    if (oi == null)
                    {
                        // The pattern number is clamped to MatchCount. For example, column index 4
                        // with MatchCount 3 gets "$3".
                        var patternNumber = Math.Min(col + 1, context.MatchCount);
                        oi = new TextToColumnsContext.ColumnInfo
                        {
                            Pattern = "$" + patternNumber.ToString(),
                            Import = context.UseRegex || context.InitialUseRegex || context.IsNew,
                            Format = "General",
                            DefaultValue = "",
                            IfErrorValue = "#VALUE!"

                        };
                    }
                    // Setting OriginalIndex claims the entry and records its new column.
                    oi.DisplayIndex = oi.OriginalIndex = col;
                    oi.Header = header;
                    context.ColumnInfos.Add(oi);
                }
                // Only claimed old entries are kept, still in their old display order. They
                // receive their new column indices, sorted ascending, in that order. For example,
                // claimed entries at new columns 2 and 0 get display indices 0 and 2, so the entry
                // at column 2 still shows first. New entries keep DisplayIndex equal to their
                // column.
                colInfos = colInfos.Where(o => o.OriginalIndex >= 0).ToList();
                //Display index をおきなおす。
                var sortedIndcies = colInfos.Select(o => o.OriginalIndex).ToList();
                sortedIndcies.Sort();
                for(int i =0; i < colInfos.Count; i++)
                {
                    colInfos[i].DisplayIndex = sortedIndcies[i];
                }

                context.OnColumnsChanged();
            }
        }
        public override int Rows => rows;
        public override int Columns => columns;
        /// <summary>
        /// Array columns map to 1-based numbers (col + 1). Columns past arr.Cols take the
        /// configured out-of-range number. With arr.Cols 3 and numbers [7, 9], column 4 gives 9 and
        /// column 1 gives 2. This needs arr to be non-null.
        /// </summary>
        public int GetOutOfRangeColNumber(int col)
        {
            if (col >= arr.Cols && context.OutOfRangeColNumbers.Count > col - arr.Cols)
            {
                return context.OutOfRangeColNumbers[col - arr.Cols];
            }
            return col + 1;
        }
        public string GetColumnHeader(int col)
        {
            if (arr == null)
            {
                return string.Empty;
            }
            return GetOutOfRangeColNumber(col).ToString(CultureInfo.InvariantCulture);
        }
        public override string GetColumnName(int col)
        {
            return "Column " + GetColumnHeader(col);
        }
        /// <summary>
        /// Rows 0 to 3 read the settings of ColumnInfos[col]. Extra columns beyond the array show
        /// an N/A error. Other rows shift back by HeaderLikeRows, so grid row 5 reads array row 1.
        /// </summary>
        public override string GetFormattedValue(int row, int col)
        {
            if(arr == null)
            {
                return string.Empty;
            }
            if (row == 0)
            {
                if(context.UseRegex)
                {
                    return context.ColumnInfos[col].Pattern;
                }
                return GetColumnHeader(col);
            }
            else if (row == 1)
            {
                return context.ColumnInfos[col].Format;
            }
            else if (row == 2)
            {
                return context.ColumnInfos[col].DefaultValue;
            }
            else if (row == 3)
            {
                return context.ColumnInfos[col].IfErrorValue;
            }
            if (col >= arr.Cols)
            {
                return CellValueFormatter.CellValueToStr(ErrorType.NA.ToErrorWrapper());
            }
            row -= HeaderLikeRows;
            return CellValueFormatter.CellValueToStr(arr.GetArrayCellValue(row, col));
        }
        public override string GetRowName(int row)
        {
            if (row == 0)
            {
                if (!context.UseRegex)
                {
                    return "Headers";
                }
                return "Pattern";
            }
            else if (row == 1)
            {
                return "Format";
            }
            else if (row == 2)
            {
                return "If Blank";
            }
            else if (row == 3)
            {
                return "If Error";
            }
            // Data rows are numbered from 1, so grid row 4 is labelled "1".
            return (row - 3).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The header/pattern row is shown only in regex mode.
        /// </summary>
        public override bool IsRowVisible(int row)
        {
            return context.UseRegex || row != 0;
        }

        public override bool IsReference => false;

        /// <summary>
        /// Header checkboxes reflect and set each column's Import flag.
        /// </summary>
        public override bool CheckBoxesInHeaders => !context.UseRegex && context.ImportSpecificColumns;

        public override bool IsHeaderChecked(int col)
        {
            return context.ColumnInfos[col].Import;
        }

        public override void SetHeaderChecked(int col, bool value)
        {
            context.ColumnInfos[col].Import = value;
            // Unlike the settings setters, toggling Import raises OnColumnsChanged.
            context.OnColumnsChanged();
        }
        public override string GetLongestRowName()
        {
            return "If Empty";
        }

        /// <summary>
        /// Data rows are never editable, and the header row is editable only in regex mode.
        /// </summary>
        public override bool IsCellReadOnly(int row, int col)
        {
            if (row > 3)
            {
                return true;
            }
            if(!context.UseRegex && row == 0)
            {
                return true;
            }
            return false;
        }

        public override int HeaderLikeRows => 4;

        /// <summary>
        /// Fills the drop-down for a settings cell. Format choices are offered only outside regex
        /// mode, row 2 offers a blank and row 3 offers "#VALUE!".
        /// </summary>
        public override void AddItemsToDropDown(int row, int col, IList list)
        {
            var val = GetFormattedValue(row, col);
            if (!context.UseRegex && row == 1)
            {
                list.Add("General");
                list.Add("Text");
                list.Add("Number");
                list.Add("m/d/yyyy");
                list.Add("d/m/yyyy");
            }
            else if (row == 2)
            {
                list.Add("");
            }
            else if (row == 3)
            {
                list.Add("#VALUE!");
            }
            // A null current value on a settings row falls back to the first offered choice.
            if (val == null && row < 4 && row > 0)
            {
                val = list[0] as string;
            }
            // The cell's current value is appended when it is not already offered, so a custom
            // entry stays selectable.
            if (val == null || !list.Contains(val))
            {
                list.Add(val);
            }
        }

        /// <summary>
        /// Writes edits back into ColumnInfos[col]. Edits to data rows are ignored, and so are
        /// row-0 edits outside regex mode.
        /// </summary>
        public override void SetValue(int row, int col, object value)
        {
            if(row == 0)
            {
                if (context.UseRegex)
                {
                    // An unchanged pattern returns early so no recalculation is scheduled.
                    if (context.ColumnInfos[col].Pattern == (value as string))
                    {
                        return;
                    }
                    context.ColumnInfos[col].Pattern = value as string;
                    // The recalculation is queued at Background priority on the current thread's
                    // dispatcher instead of running inside the edit.
                    Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                    {
                        context.UpdateCalcPreviewAndFormula();
                    }), DispatcherPriority.Background);
                }
            }
            else if (row == 1)
            {
                context.ColumnInfos[col].Format = value as string;
            }
            else if (row == 2)
            {
                context.ColumnInfos[col].DefaultValue = value as string;
            }
            else if (row == 3)
            {
                context.ColumnInfos[col].IfErrorValue = value as string;
            }
        }

        /// <summary>
        /// Display indices live on ColumnInfos, which is how the constructor can carry them across
        /// rebuilds.
        /// </summary>
        public override int GetDisplayIndex(int col)
        {
            return context.ColumnInfos[col].DisplayIndex;
        }

        public override void SetDisplayIndex(int col, int index)
        {
            context.ColumnInfos[col].DisplayIndex = index;
        }

        public override void SetSelectedCell(int row, int col)
        {
            // A negative column leaves SelectedColumn unchanged.
            if(col < 0)
            {
                return;
            }
            context.SelectedColumn = col;
        }

        public override bool ShowDropDownForHeader(int row)
        {
            // Every settings row except the header/pattern row gets a drop-down.
            return row != 0;
        }
    }
}
