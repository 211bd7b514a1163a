/*
 * Restores a saved Excel view, hands out temporary names, holds one function argument's sheet,
 * area and kinds, and copies chart series references from a parent workbook into a child workbook.
 * The view restore goes in order: active sheet, then selection and active cell, then pane scroll
 * positions. It sets ExcelEventHandlers.IsCalculating for its duration and puts the old value back
 * afterwards. Chart copying walks both workbooks in the same order. It first indexes the parent's
 * series by a key built from sheet, chart position or name, and series name, then looks up each
 * child series by that key and rewrites it where the formulas differ.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;

namespace PrilaNex.net
{
    static partial class CalculationHelper
    {
        public partial class SelectionAndScrollPosition : IDisposable
        {
            /// <summary>
            /// Selecting a range or activating a cell works only on the active sheet, which is why
            /// the sheet is restored before the selection and active cell.
            /// </summary>
            public void Dispose()
            {
                // Saves the flag and sets it for the whole restore, and the finally block puts the
                // saved value back even when a COM call throws, so an outer true value survives.
                bool tempCalculating = ExcelEventHandlers.IsCalculating;
                ExcelEventHandlers.IsCalculating = true;
                try
                {
                    // Sheets are compared by name and selected only when they differ; Select(true)
                    // replaces the current sheet selection rather than extending it.
                    if (ActiveSheet != null && app.ActiveSheet.Name != ActiveSheet.Name)
                    {
                        ActiveSheet.Select(true);
                    }
                    ActiveSheet = null;
                    if (selection != null)
                    {
                        // When the current selection is not a Range, for example a shape, the cast
                        // gives null, the addresses differ and the saved range is selected again.
                        if ((app.Selection as Microsoft.Office.Interop.Excel.Range)?.Address != selection.Address)
                        {
                            selection.Select();
                        }
                    }
                    activeCell.Activate();
                    selection = null;
                    // A count of zero means no scroll state was saved. Otherwise each pane from 1
                    // to the saved count gets its row and column back, so a window split in two
                    // with panesCount 2 restores panes 1 and 2 only.
                    if (panesCount != 0)
                    {
                        var panes = app.ActiveWindow.Panes;
                        if (panesCount > 0)
                        {
                            var pane = panes[1];
                            pane.ScrollRow = pane1Row;
                            pane.ScrollColumn = pane1Col;
                        }
                        if (panesCount > 1)
                        {
                            var pane = panes[2];
                            pane.ScrollRow = pane2Row;
                            pane.ScrollColumn = pane2Col;
                        }
                        if (panesCount > 2)
                        {
                            var pane = panes[3];
                            pane.ScrollRow = pane3Row;
                            pane.ScrollColumn = pane3Col;
                        }
                        if (panesCount > 3)
                        {
                            var pane = panes[4];
                            pane.ScrollRow = pane4Row;
                            pane.ScrollColumn = pane4Col;
                        }
                        // Clearing the count means a repeated call skips the scroll step.
                        panesCount = 0;
                        app = null;
                    }
                }
                finally
                {
                    ExcelEventHandlers.IsCalculating = tempCalculating;
                }
            }
        }

        /// <summary>
        /// Yields temp1, temp2 and so on, skipping numbers already used by existing names. The
        /// counter belongs to the instance, so two generators built from the same set return the
        /// same sequence.
        /// </summary>
        public class UniqueNameGenerator
        {

            HashSet<string> _untouchables;
            private static string prefix = "temp";
            private int current;
            /// <summary>
            /// Only the digit suffix of names that are exactly "temp" plus digits is kept: from
            /// {temp2, temp03, Temp5, tempx} it stores "2" and "03". Matching is case-sensitive and
            /// suffixes are compared as text, so "03" does not block 3.
            /// </summary>
            public UniqueNameGenerator(HashSet<string> names)
            {
                _untouchables = new HashSet<string>();
                foreach (string name in names)
                {
                    if (Regex.IsMatch(name, "^" + prefix + "\\d+$"))
                    {
                        _untouchables.Add((name.Substring(prefix.Length)));
                    }
                }
            }

            /// <summary>
            /// The counter grows before each check, so numbering starts at 1. With stored suffixes
            /// {1, 2}, the first call returns temp3 and the next temp4. Returned names are not
            /// added to the set, but the counter never goes back, so none repeats.
            /// </summary>
            public string getUniqueName()
            {
                ++current;
                while (_untouchables.Contains(current.ToString(CultureInfo.InvariantCulture)))
                {
                    ++current;
                }
                return (prefix + current.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// paramRange is left null by the constructor, and the other fields come straight from its
        /// arguments.
        /// </summary>
        private class DefFuncArg
        {
            public string sheetName;
            public Area paramArea;
            public ArgumentType argType;
            public RegionFuncType regionFuncType;
            public Microsoft.Office.Interop.Excel.Range paramRange;

            public DefFuncArg(string sheetName, Area area, ArgumentType argType, RegionFuncType regionFType)
            {
                this.sheetName = sheetName;
                this.paramArea = area;
                this.argType = argType;
                this.regionFuncType = regionFType;
                this.paramRange = null;
            }
        }

        public class ExportChartHelper
        {
            /// <summary>
            /// Calls process once for every chart series in the workbook, first charts embedded on
            /// worksheets, then chart sheets. The key has three parts joined by SPLITCHAR: the
            /// sheet name, the chart and series positions and the series name. For chart sheets the key starts
            /// empty, then holds the chart name and the series name, so the two kinds of key cannot
            /// share a first part unless a worksheet name is empty.
            /// </summary>
            private static ErrorCode VisitSeriesObjects(_Workbook workbook, Action<string, Microsoft.Office.Interop.Excel.Series> process)
            {

                // Exceptions thrown by the process callback also land in this catch, so one
                // failing series ends the whole visit with UnknownException.
                try
                {
                    foreach (Worksheet worksheet in workbook.Worksheets)
                    {
                        // chartCount restarts on each worksheet and seriesCount on each chart,
                        // both one-based. The third series of the second chart on Sheet1 therefore
                        // gets the key Sheet1, SPLITCHAR, 2.3, SPLITCHAR, then the series name.
                        int chartCount = 0;
                        foreach (var chartObjectObj in worksheet.ChartObjects())
                        {
                            var chartObject = (ChartObject)chartObjectObj;
                            chartCount += 1;
                            var seriesCollection = chartObject.Chart.SeriesCollection();
                            int seriesCount = 1;
                            foreach (var seriesObj in seriesCollection)
                            {
                                var series = (Microsoft.Office.Interop.Excel.Series)seriesObj; 
                                string childLookUpValue = worksheet.Name + CalculationHelper.SPLITCHAR +
                                    chartCount.ToString(CultureInfo.InvariantCulture) + "." +
                                    seriesCount.ToString(CultureInfo.InvariantCulture) + CalculationHelper.SPLITCHAR + series.Name;
                                seriesCount += 1;
                                process(childLookUpValue, series);
                            }
                        }
                    }
                    foreach (Microsoft.Office.Interop.Excel.Chart chart in workbook.Charts)
                    {
                        var seriesCollection = chart.SeriesCollection();
                        foreach (var seriesObj in seriesCollection)
                        {
                            var series = (Microsoft.Office.Interop.Excel.Series)seriesObj;
                            string childLookUpValue = string.Empty + CalculationHelper.SPLITCHAR +
                                chart.Name + CalculationHelper.SPLITCHAR + series.Name;
                            process(childLookUpValue, series);
                        }
                    }

                }
                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Error, ex, null);
                    return ErrorCode.UnknownException;
                }
                return ErrorCode.Success;
            }


            public static ErrorCode Process(_Workbook parentBook, _Workbook childBook)
            {
                // Keys are compared with CalculationHelper.CaseInsensitiveComparer. Two parent
                // series whose keys match make Add throw, which stops the visit with
                // UnknownException.
                var seriesFormulaDict = new Dictionary<string, Microsoft.Office.Interop.Excel.Series>(CalculationHelper.CaseInsensitiveComparer);
                try
                {
                    var retVal = VisitSeriesObjects(parentBook,
                        (string key, Microsoft.Office.Interop.Excel.Series series) =>
                        {
                            seriesFormulaDict.Add(key, series);
                        });
                    if (retVal != ErrorCode.Success)
                        return retVal;
                    // Child series are found by key, so the child needs the parent's sheets, chart
                    // order and series names. A child key missing from the parent makes the
                    // indexer throw KeyNotFoundException, which ends the visit with
                    // UnknownException.
                    return VisitSeriesObjects(childBook,
                        (string key, Microsoft.Office.Interop.Excel.Series series) =>
                        {
                            Microsoft.Office.Interop.Excel.Series seriesInParent = seriesFormulaDict[key];
                            try
                            {
                                // Equal formulas leave nothing to change. If reading Formula
                                // throws, that series is skipped and the visit goes on.
                                if (CalculationHelper.CaseInsensitiveComparer.Equals(seriesInParent.Formula, series.Formula))
                                    return;
                            }
                            catch
                            {
                                return;
                            }
                            string seriesName, seriesXValues, seriesValues, seriesBubbles;
                            // _seriesComponents gets the parent formula and both workbook names.
                            // Each part it returns that is not empty overwrites the matching child
                            // property, and empty parts leave the child's value as it was.
                            CalculationHandler._seriesComponents(seriesInParent.Formula, parentBook.Name, childBook.Name,
                                out seriesName, out seriesXValues, out seriesValues, out seriesBubbles);
                            if (!string.IsNullOrEmpty(seriesName))
                            {
                                series.Name = seriesName;
                            }
                            if (!string.IsNullOrEmpty(seriesXValues))
                            {
                                series.XValues = seriesXValues;
                            }
                            if (!string.IsNullOrEmpty(seriesValues))
                            {
                                series.Values = seriesValues;
                            }
                            if (!string.IsNullOrEmpty(seriesBubbles))
                            {
                                series.BubbleSizes = seriesBubbles;
                            }
                        });
                }
                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Error, ex, null);
                    return ErrorCode.UnknownException;
                }
            }
        }

        public partial class ExportPivotHelper
        {
            Microsoft.Office.Interop.Excel._Workbook parentBook;
            Microsoft.Office.Interop.Excel._Workbook childBook;
            List<int> parentBookIndices;
            IntPtr parentBookPtr;
            Dictionary<string, string> pTablesSourceDict;

            /// <summary>
            /// Being private, this constructor is reachable only from within the class. It only
            /// stores the books, the index list and the pointer, and starts pTablesSourceDict empty
            /// with the case-insensitive comparer.
            /// </summary>
            private ExportPivotHelper(Microsoft.Office.Interop.Excel._Workbook parentBook,
                List<int> parentBookIndices, IntPtr parentBookPtr,
                Microsoft.Office.Interop.Excel._Workbook childBook)
            {
                this.parentBook = parentBook;
                this.parentBookIndices = parentBookIndices;
                this.parentBookPtr = parentBookPtr;
                this.childBook = childBook;
                pTablesSourceDict = new Dictionary<string, string>(CalculationHelper.CaseInsensitiveComparer);
            }
        }
    }
}
