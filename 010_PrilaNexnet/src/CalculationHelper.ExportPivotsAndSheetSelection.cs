/*
 * ExportPivotHelper carries pivot tables from a parent workbook into a child workbook in two
 * passes. FetchInfoFromPivots reads the parent's chosen sheets and records the SourceData of each
 * worksheet-sourced pivot that is not judged external. ConvertPivots then walks the child's
 * pivots: it points those with a recorded source back at that source and flattens the rest into
 * formatted static values. Process runs the passes in that order and skips the second if the first
 * fails; both log any exception and return UnknownException. SheetSelectionHelper makes a sheet
 * visible and active for a using block and restores its hidden state on Dispose.
 */
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;

namespace PrilaNex.net
{
    internal static partial class CalculationHelper
    {
        public partial class ExportPivotHelper
        {
            /// <summary>
            /// Fetch pivot table source info from the parent book pivots
            /// </summary>
            /// <returns></returns>
            private ErrorCode FetchInfoFromPivots()
            {
                try
                {
                    foreach (Worksheet sheet in parentBook.Worksheets)
                    {
                        // Only sheets whose Index is in parentBookIndices are read, so pivots on
                        // other sheets get no entry and are flattened later.
                        if (parentBookIndices.Contains(sheet.Index))
                        {
                            var sheetName = sheet.Name;
                            foreach (PivotTable pTable in sheet.PivotTables())
                            {
                                //Excluding pivots with 'OLAP' source types as importing them into child workbook will create OLAP connections
                                if (pTable.PivotCache().SourceType == XlPivotTableSourceType.xlDatabase)
                                {
                                    // The address is trimmed to what follows the last single
                                    // quote, with "=" removed, before the external check. For
                                    // example, "'My Sheet'!R1C1:R9C4" becomes "!R1C1:R9C4"; a
                                    // source with no quote keeps its full text.
                                    string source = pTable.SourceData as string;
                                    var lastQuoteIdx = source.LastIndexOf(@"'");
                                    if (lastQuoteIdx != -1)
                                    {
                                        source = source.Substring(lastQuoteIdx + 1);
                                    }
                                    source = source.Replace("=", "");
                                    // Only a return value of exactly 1 excludes the pivot; every
                                    // other result records it.
                                    if (CalculationHandler._doesPivotReferExternal(parentBookPtr, source, sheetName, parentBookIndices.ToArray(), parentBookIndices.Count) != 1)
                                    {
                                        // The key joins the sheet name and pivot name with
                                        // SPLITCHAR. A repeated key makes Add throw, and the whole
                                        // fetch then returns UnknownException.
                                        pTablesSourceDict.Add(sheetName + SPLITCHAR.ToString() + pTable.Name, pTable.SourceData);
                                    }
                                }
                            }
                        }
                    }
                    return ErrorCode.Success;
                }
                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Error, ex);
                    return ErrorCode.UnknownException;
                }
            }

            private ErrorCode ConvertPivots()
            {
                try
                {
                    foreach (Worksheet sheet in childBook.Worksheets)
                    {
                        var sheetName = sheet.Name;
                        foreach (PivotTable pTable in sheet.PivotTables())
                        {
                            //creating pivot cache here itself will make the pivot table usable
                            pTable.PivotCache();

                            // This key must match the one built in FetchInfoFromPivots, so a child
                            // pivot is found only if its sheet and pivot names match the parent's.
                            var pTableFullName = sheetName + SPLITCHAR.ToString() + pTable.Name;
                            string sourceOfPivot = null;
                            if (pTablesSourceDict.TryGetValue(pTableFullName, out sourceOfPivot))
                            {
                                pTable.SourceData = sourceOfPivot;
                            }
                            else
                            {
                                // Pivots with no recorded source, such as OLAP, external or
                                // unselected-sheet pivots, are turned into static values.
                                ConvertPivotTableToValue(pTable, sheetName);
                            }
                        }
                    }
                    return ErrorCode.Success;
                }
                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Error, ex);
                    return ErrorCode.UnknownException;
                }
            }

            /// <summary>
            /// It will overwrite targetpivot
            /// </summary>
            private static void ConvertPivotTableToValue(PivotTable table, string sheetName)
            {
                Range pivotTargetCells = table.TableRange2;

                // Formats are copied cell by cell before ConvertToValues rewrites the range.
                foreach (Range c in pivotTargetCells)
                {
                    CopyFormatToTarget(Interior(c), NumberFormat(c), Font(c), Borders(c), c);
                }

                ConvertToValues(pivotTargetCells);
            }

            public static ErrorCode Process(_Workbook parentBook, List<int> parentBookIndices,
                IntPtr parentBookPtr, _Workbook childBook)
            {
                // FetchInfoFromPivots fills pTablesSourceDict, and ConvertPivots reads it, so the
                // two passes must run in this order.
                var expPivotHelper = new ExportPivotHelper(parentBook, parentBookIndices, parentBookPtr, childBook);
                ErrorCode err = expPivotHelper.FetchInfoFromPivots();
                if (err != ErrorCode.Success)
                {
                    return err;
                }
                return expPivotHelper.ConvertPivots();
            }
        }

        public class SheetSelectionHelper : IDisposable
        {
            private XlSheetVisibility visible;

            private Worksheet sheet;

            public SheetSelectionHelper(Worksheet sheet)
            {
                this.sheet = sheet;
                // The original visibility is saved so Dispose can hide the sheet again.
                visible = sheet.Visible;
                if (visible != XlSheetVisibility.xlSheetVisible)
                {
                    sheet.Visible = XlSheetVisibility.xlSheetVisible;
                }
                // Selecting sheets causes an irritating sheet flipping. This may result in severe bugs in certain scenarios.
                // Select the child worksheet
                if ((sheet.Application.ActiveSheet as Worksheet)?.Name != sheet.Name)
                {
                    sheet.Select(Type.Missing);
                }
            }

            /// <summary>
            /// Dispose restores only the saved visibility; the selection made in the constructor is
            /// left as it is.
            /// </summary>
            public void Dispose()
            {
                if (visible != XlSheetVisibility.xlSheetVisible)
                {
                    sheet.Visible = visible;
                }
            }
        }
    }
}
