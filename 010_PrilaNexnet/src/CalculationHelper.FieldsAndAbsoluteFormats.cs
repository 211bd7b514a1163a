/*
 * Keeps shared static state for CalculationHelper and adds format helpers for the active Excel
 * workbook. ApplyAbsoluteFormats finds conditional formats whose formula starts with
 * formatFormula, or whose formula cannot be read, copies their formatting onto the cells they
 * cover through CopyFormatToTarget, and then deletes them. ExtendNumberFormats resolves a sheet
 * and an Area through GetWorksheet and GetRange, then copies the number format of a leading cell
 * across the range. BreakIntoBlocks2007 splits a range recursively, based on how many cells are
 * non-empty, and passes each block to one of two callbacks. SelectionAndScrollPosition records the
 * active sheet, selection, active cell and pane scroll positions when it is built.
 */
using PrilaNex.net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Excel = Microsoft.Office.Interop.Excel;
using XL = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    internal static partial class CalculationHelper
    {
        /// <summary>
        /// Built once, from a semicolon-separated list of names, when the class is first used.
        /// </summary>
        private static string[] arrayFunctions = CalculationHandler._getArrayFunctionNames().Split(';');
        private static char SPLITCHAR = (char)0x7; // ascii BELL
        private static bool displayAlerts = true;
        public static List<CalculationLog> allLogs = new List<CalculationLog>();


        public static StringComparer CaseInsensitiveComparer = StringComparer.CurrentCultureIgnoreCase;
        private static Dictionary<string, string> openBooksToTempFile = new Dictionary<string, string>();
        /// <summary>
        /// Uses the default comparer, so a lookup matches only the exact upper-case spelling.
        /// </summary>
        private static readonly HashSet<string> oracleSystemOwners = new HashSet<string>()
        {
            "SYS", "SYSTEM", "SYSMAN", "APPQOSSYS", "AUDSYS", "CTXSYS", "DVSYS", "MDSYS", "LBACSYS",
            "OLAPSYS", "ORDSYS", "OUTLN", "WKSYS", "WMSYS", "XDB", "ORDPLUGINS", "ORDDATA", "GSMADMIN_INTERNAL"
        };


        private static bool hasDisplayFormat = true;
        private static string formulaCell = null;

        private static string formatName = "PrilaNexFormat";
        /// <summary>
        /// ApplyAbsoluteFormats treats a condition as one of its own only when Formula1 starts with
        /// this text, compared without regard to case.
        /// </summary>
        private static string formatFormula = "=IF(PrilaNexFormat,";


        /// <summary>
        /// for some reason excel does not copy  all formats when using PasteSpecial, 
        /// so we have to manually copy them back
        /// </summary>
        public static void ApplyAbsoluteFormats(XL._Workbook workbook)
        {
            try
            {


                // Every sheet is handled on its own, and the condition indices are read fresh for
                // each one.
                foreach (XL.Worksheet sheet in workbook.Worksheets)
                {
                    // Widening the used range to entire rows and then to entire columns gives
                    // full-width, full-height strips, so conditions anchored anywhere on those
                    // rows or columns are included.
                    var wholeRowsAndColumns = sheet.UsedRange.EntireRow.EntireColumn;
                    XL.FormatConditions conditions = wholeRowsAndColumns.FormatConditions;
                    if (conditions == null) continue;
                    var count = conditions.Count;
                    List<int> markedIndices = new List<int>();
                    for (int i = 1; i <= count; i++)
                    {
                        // Entries that are not FormatCondition objects are never marked, so they
                        // are neither copied nor deleted.
                        var condition = conditions[i] as XL.FormatCondition;
                        if (condition != null)
                        {
                            try
                            {
                                // Reading Formula1 can throw for some condition types, and the
                                // catch below marks those conditions for copying and deletion as
                                // well.
                                var formula = condition.Formula1;
                                if (!string.IsNullOrEmpty(formula) &&
                                      formula.StartsWith(formatFormula, StringComparison.CurrentCultureIgnoreCase))
                                    markedIndices.Add(i);
                            }
                            catch
                            {
                                markedIndices.Add(i);
                            }
                        }
                    }

                    // Copies run from the highest marked index down to the lowest, so the
                    // lowest-index condition is copied last.
                    for (int i = markedIndices.Count; i > 0; i--)
                    {
                        CopyFormatToTarget(conditions[markedIndices[i - 1]].Interior, conditions[markedIndices[i - 1]].NumberFormat, conditions[markedIndices[i - 1]].Font, conditions[markedIndices[i - 1]].Borders, conditions[markedIndices[i - 1]].AppliesTo);
                    }
                    // When every condition is marked, the whole collection is cleared in one call,
                    // and a sheet with no conditions at all also takes this branch.
                    if (markedIndices.Count == count)
                        conditions.Delete();
                    else
                    {
                        // Each deletion shifts later indices down by one, so the i-th marked index
                        // is reduced by i; for example, with 2 and 5 marked, index 2 is deleted
                        // and then index 4, which was 5.
                        for (int i = 0; i < markedIndices.Count; i++)
                        {
                            var condition = conditions[markedIndices[i] - i] as XL.FormatCondition;
                            condition.Delete();


                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// dir 0 copies each column's top cell format down its column, dir 1 copies each row's
        /// leftmost format across its row, dir 2 copies the top-left cell's format to the whole
        /// range, and any other value changes nothing but still returns Success.
        /// </summary>
        public static ErrorCode ExtendNumberFormats(string sheetName, Area area, int dir)
        {
            var wb = ((Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook;
            Excel.Worksheet ws = null;
            var result = GetWorksheet(wb, sheetName, out ws);
            if (result != ErrorCode.Success)
                return result;

            Excel.Range range = null;
            result = GetRange(ws, area, out range);
            if (result != ErrorCode.Success)
                return result;


            // Begins at the top-left cell and, in the loops, steps one cell per column or row.
            var first = range.Resize[1, 1];
            if (dir == 0) // horizontal
            {
                int count = range.Columns.Count;
                // get second row in range
                var followingCells = (range.Cells[2, 1] as Excel.Range).Resize[range.Rows.Count - 1, 1];

                for (int i = 0; i < count; i++)
                {
                    if (i > 0)
                    {
                        // Cells[1, 2] is relative to first, so this moves one column right, in
                        // step with the Offset on followingCells.
                        first = first.Cells[1, 2] as Excel.Range;
                        followingCells = followingCells.Offset[0, 1];
                    }
                    // we need to guard against "expanding format"
                    followingCells.NumberFormat = first.NumberFormat;
                }
            }
            else if (dir == 1) // vertical
            {
                int count = range.Rows.Count;
                // get second column in range
                var followingCells = (range.Cells[1, 2] as Excel.Range).Resize[1, range.Columns.Count - 1];

                for (int i = 0; i < count; i++)
                {
                    if (i > 0)
                    {
                        // Moves one row down, in step with followingCells being offset by one row.
                        first = first.Cells[2, 1] as Excel.Range;
                        followingCells = followingCells.Offset[1, 0];
                    }
                    // we need to guard against "expanding format"
                    followingCells.NumberFormat = first.NumberFormat;
                }
            }
            else if (dir == 2) // cross
            {
                range.NumberFormat = first.NumberFormat;

            }

            return ErrorCode.Success;
        }


        /// <summary>
        /// The caller picks two callbacks: one for blocks with no non-empty cells and one for
        /// blocks small or dense enough to handle whole; everything else is split further.
        /// </summary>
        private class BreakIntoBlocks2007
        {
            public BreakIntoBlocks2007(
                Excel.Application application,
                Action<Excel.Range> emptyBlockFunc,
                Action<Excel.Range> baseBlockFunc,
                int lbLim, int ubLim)
            {
                this.emptyBlockFunc = emptyBlockFunc;
                this.baseBlockFunc = baseBlockFunc;
                this.upperBlockLimit = ubLim;
                this.lowerBlockLimit = lbLim;
                this.wsf = application.WorksheetFunction;
            }

            public void Process(Excel.Range range)
            {
                int rowCount = range.Rows.Count;
                int colCount = range.Columns.Count;
                ProcessActual(range, rowCount, colCount);
            }

            private void ProcessActual(Excel.Range range, int rows, int cols)
            {
                // Computed in double, so a full sheet's row count times its column count cannot
                // overflow int.
                double hypercubeSize = ((double)rows) * ((double)cols);
                // CountA counts the non-empty cells in the block.
                double nCount = this.wsf.CountA(range);

                if (nCount == 0.0)
                {
                    this.emptyBlockFunc(range);
                    return;
                }

                // A block is handled whole if its cell count is at most lowerBlockLimit, or if at
                // least 80% of its cells are filled and the filled count is at most
                // upperBlockLimit; for example, a 10x10 block with 85 filled cells passes when
                // upperBlockLimit is 85 or more.
                if (hypercubeSize <= this.lowerBlockLimit || (nCount >= 0.8 * hypercubeSize && nCount <= this.upperBlockLimit))
                {
                    this.baseBlockFunc(range);
                    return;
                }

                // The lower half gets the floor of the split; for example, 5 rows by 3 columns
                // gives quadrants of 2x1, 3x1, 2x2 and 3x2, visited top-left, bottom-left,
                // top-right, bottom-right.
                if (rows > 1)
                {
                    int splitRowLow = (rows / 2);
                    int splitRowHigh = (rows - splitRowLow);

                    if (cols > 1)
                    {
                        int splitColLow = (cols / 2);
                        int splitColHigh = (cols - splitColLow);

                        ProcessActual(range.Resize[splitRowLow, splitColLow], splitRowLow, splitColLow);
                        ProcessActual(((Excel.Range)range.Cells[splitRowLow + 1, 1]).Resize[splitRowHigh, splitColLow], splitRowHigh, splitColLow);
                        ProcessActual(((Excel.Range)range.Cells[1, splitColLow + 1]).Resize[splitRowLow, splitColHigh], splitRowLow, splitColHigh);
                        ProcessActual(((Excel.Range)range.Cells[splitRowLow + 1, splitColLow + 1]).Resize[splitRowHigh, splitColHigh], splitRowHigh, splitColHigh);
                        return;
                    }

                    ProcessActual(range.Resize[splitRowLow, 1], splitRowLow, 1);
                    ProcessActual(((Excel.Range)range.Cells[splitRowLow + 1, 1]).Resize[splitRowHigh, 1], splitRowHigh, 1);
                    return;
                }

                // A 1x1 block that fails both tests above reaches neither branch and gets no
                // callback.
                if (cols > 1)
                {
                    int splitColLow = (cols / 2);
                    int splitColHigh = (cols - splitColLow);

                    ProcessActual(range.Resize[1, splitColLow], 1, splitColLow);
                    ProcessActual(((Excel.Range)range.Cells[1, splitColLow + 1]).Resize[1, splitColHigh], 1, splitColHigh);
                }
            }

            private Action<Excel.Range> emptyBlockFunc;
            private Action<Excel.Range> baseBlockFunc;
            private int lowerBlockLimit;
            private int upperBlockLimit;
            private Excel.WorksheetFunction wsf;
        }

        public partial class SelectionAndScrollPosition : IDisposable
        {
            public SelectionAndScrollPosition(Excel.Application application)
            {
                this.app = application;
                ActiveSheet = application.ActiveSheet;

                // The cast yields null when the selection is not a range, for example a shape.
                this.selection = application.Selection as Excel.Range;
                this.activeCell = application.ActiveCell;

                // With no active window, panesCount and every pane field keep their default of
                // zero.
                Excel.Window window = application.ActiveWindow;
                if (window != null)
                {
                    Excel.Panes panes = window.Panes;
                    this.panesCount = panes.Count;
                    Excel.Pane pane;

                    // Windows that are split or frozen have up to four panes, so each pane's
                    // scroll row and column are read in order only if that pane exists.
                    if (this.panesCount > 0)
                    {
                        pane = panes[1];
                        this.pane1Row = pane.ScrollRow;
                        this.pane1Col = pane.ScrollColumn;
                    }

                    if (this.panesCount > 1)
                    {
                        pane = panes[2];
                        this.pane2Row = pane.ScrollRow;
                        this.pane2Col = pane.ScrollColumn;
                    }

                    if (this.panesCount > 2)
                    {
                        pane = panes[3];
                        this.pane3Row = pane.ScrollRow;
                        this.pane3Col = pane.ScrollColumn;
                    }

                    if (this.panesCount > 3)
                    {
                        pane = panes[4];
                        this.pane4Row = pane.ScrollRow;
                        this.pane4Col = pane.ScrollColumn;
                    }
                }
            }

            /// <summary>
            /// Typed dynamic because Application.ActiveSheet returns object, which can be a
            /// worksheet or a chart sheet.
            /// </summary>
            public dynamic ActiveSheet { get; private set; }


            private Excel.Application app;
            private Excel.Range activeCell;
            private Excel.Range selection;
            private int panesCount;
            private int pane1Row;
            private int pane1Col;
            private int pane2Row;
            private int pane2Col;
            private int pane3Row;
            private int pane3Col;
            private int pane4Row;
            private int pane4Col;
        }
    }
}
