/*
 * Turns the active workbook's pivot tables into formula strings for a CalculationHandler, and
 * copies a worksheet's constants and formulas into a native worksheet. PopulatePivotTables scans
 * the pivot tables on every worksheet and keeps those whose cache is a range in this same
 * workbook. For each, it builds a nested "=PivotTable.SK(...)" formula from the source range, the
 * row and column fields and the data field aggregates, then registers it under the pivot's output
 * area. PopulateSheet resolves the sheet, narrows its used range to the requested zero-based rows
 * and columns, and then pushes constants when asked and formulas. Both public methods turn a
 * NativeException or any other exception into an ErrorCode instead of letting it escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using QuickGraph;

namespace PrilaNex.net
{
	internal static partial class CalculationHelper
	{
        /// <summary>
        /// Wraps the native handler pointer and walks every pivot table in the active workbook.
        /// Each usable pivot table becomes one formula string passed to handler._setPivotTable.
        /// Pivot tables that are skipped leave no trace and do not change the returned code.
        /// </summary>
        public static ErrorCode PopulatePivotTables(IntPtr handlerAddress)
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                var handler = new CalculationHandler(handlerAddress);
                Microsoft.Office.Interop.Excel.Workbook wb = app.ActiveWorkbook;
                foreach (Worksheet ws in wb.Worksheets)
                {
                    foreach (PivotTable p in ws.PivotTables())
                    {
                        // Only pivots built from a worksheet range are translated; external,
                        // consolidation and other cache types are skipped.
                        if (p.PivotCache().SourceType == Microsoft.Office.Interop.Excel.XlPivotTableSourceType.xlDatabase)
                        {
                            var functionBuilder = new StringBuilder();
                            functionBuilder.Append("=PivotTable.SK(");
                            string sourceRangeFormula = p.SourceData;  // assume R1C1 notation
                            // The A1 form is needed both for app.Evaluate and for embedding the
                            // reference in the generated formula text.
                            sourceRangeFormula = app.ConvertFormula(sourceRangeFormula, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlR1C1, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1);
                            var sourceRange = app.Evaluate(sourceRangeFormula) as Microsoft.Office.Interop.Excel.Range;
                            // A result that is not a Range becomes null through the "as" cast. The
                            // FullName comparison drops sources that live in another workbook.
                            if (sourceRange != null && sourceRange.Worksheet.Parent.FullName == wb.FullName)
                            {
                                if (sourceRangeFormula.Length > 0 && sourceRangeFormula[0] == '=')
                                    sourceRangeFormula = sourceRangeFormula.Substring(1);
                                // Removes a workbook qualifier so the reference is sheet-relative.
                                // For example, "[Book1.xlsx]Data!A1:C10" becomes "Data!A1:C10",
                                // and "'[Book1.xlsx]My Data'!A1:C10" becomes "My Data'!A1:C10"
                                // before its opening quote is put back.
                                if (sourceRangeFormula.StartsWith("'[") || sourceRangeFormula.StartsWith("["))
                                {
                                    var startsWithQuote = sourceRangeFormula[0] == '\'';
                                    sourceRangeFormula = sourceRangeFormula.Substring(sourceRangeFormula.IndexOf(']') + 1);
                                    if (startsWithQuote)
                                        sourceRangeFormula = String.Concat("'", sourceRangeFormula);
                                }
                                // Drops the header row. With omitted width, OFFSET keeps the
                                // reference's width, so A1:C10 (10 rows) becomes the 9-row block
                                // A2:C10.
                                sourceRangeFormula = String.Format("OFFSET({0}, 1, 0, ROWS({0}) - 1)", sourceRangeFormula);
                                functionBuilder.Append(sourceRangeFormula);

                                // Maps each header text to the relative address of the first data
                                // cell under it, which serves as the per-row argument of the .SK
                                // helper functions.
                                var dataCellByHeader = new Dictionary<string, string>();
                                string prefix = null;
                                // The function is registered under the pivot's own worksheet, so
                                // cell addresses must be sheet-qualified whenever the source sits
                                // on a different sheet.
                                if (p.DataBodyRange.Worksheet.Name != sourceRange.Worksheet.Name)
                                {
                                    prefix = ReferenceHelpers.EscapeString(sourceRange.Worksheet.Name);
                                }
                                // Resize[1] keeps only the header row, so the loop visits one cell
                                // per source column.
                                foreach (Microsoft.Office.Interop.Excel.Range range in sourceRange.Resize[1])
                                {
                                    // Cells._Default[2, 1] relative to a header cell is the cell
                                    // just below it. Address[false, false] gives a relative
                                    // address, so header B1 yields "B2".
                                    dynamic value = range.Cells._Default[2, 1].Address[false, false];
                                    if (prefix != null)
                                        value = prefix + "!" + value;
                                    object header = range.Value2;
                                    // Blank headers get no entry. If two headers share a name, the
                                    // later column overwrites the earlier one.
                                    if (header != null)
                                        dataCellByHeader[Convert.ToString(header)] = value;
                                }

                                // Each row field with a matching header adds a PivotRowsBy.SK
                                // argument made of the data cell and the quoted field name, for
                                // example PivotRowsBy.SK(A2, quoted "Region"). Fields without a
                                // matching header are left out of the formula.
                                foreach (PivotField pf in p.RowFields)
                                {
                                    if (dataCellByHeader.ContainsKey(pf.Name))
                                    {
                                        functionBuilder.Append(",");
                                        functionBuilder.Append("PivotRowsBy.SK(");
                                        functionBuilder.Append(dataCellByHeader[pf.Name]);
                                        functionBuilder.Append(",");
                                        functionBuilder.Append(StringUtils.AsQuoted(pf.Name));
                                        functionBuilder.Append(")");
                                    }
                                }
                                // Column fields follow the same pattern as row fields but emit
                                // PivotColumnsBy.SK.
                                foreach (PivotField pf in p.ColumnFields)
                                {
                                    if (dataCellByHeader.ContainsKey(pf.Name))
                                    {
                                        functionBuilder.Append(",");
                                        functionBuilder.Append("PivotColumnsBy.SK(");
                                        functionBuilder.Append(dataCellByHeader[pf.Name]);
                                        functionBuilder.Append(",");
                                        functionBuilder.Append(StringUtils.AsQuoted(pf.Name));
                                        functionBuilder.Append(")");
                                    }
                                }
                                // Report.SK holds one aggregate expression per data field and
                                // stays empty when no data field matches a header.
                                functionBuilder.Append(",");
                                functionBuilder.Append("Report.SK(");
                                // Counts the data fields already emitted so that commas go only
                                // between expressions.
                                var i = 0;
                                foreach (PivotField pf in p.DataFields)
                                {
                                    // Data fields are matched by SourceName, because a data
                                    // field's Name is its caption, such as "Sum of Qty", rather
                                    // than the source header.
                                    if (dataCellByHeader.ContainsKey(pf.SourceName))
                                    {
                                        if (i++ != 0)
                                            functionBuilder.Append(",");
                                        // The number of closing parentheses to write after the
                                        // cell reference.
                                        var bracketsCount = 1;
                                        // Maps the pivot's consolidation function to a worksheet
                                        // function applied to the data cell. For example, xlSum on
                                        // header "Qty" in column C produces "SUM(C2)".
                                        switch (pf.Function)
                                        {
                                            // xlCount counts non-empty cells, so it maps to
                                            // COUNTA. xlCountNums counts only numbers and maps to
                                            // COUNT.
                                            case Microsoft.Office.Interop.Excel.XlConsolidationFunction.xlCount:
                                                functionBuilder.Append("COUNTA(");
                                                break;

                                            case Microsoft.Office.Interop.Excel.XlConsolidationFunction.xlCountNums:
                                                functionBuilder.Append("COUNT(");
                                                break;

                                            case Microsoft.Office.Interop.Excel.XlConsolidationFunction.xlMax:
                                                functionBuilder.Append("MAX(");
                                                break;

                                            case Microsoft.Office.Interop.Excel.XlConsolidationFunction.xlMin:
                                                functionBuilder.Append("MIN(");
                                                break;

                                            case Microsoft.Office.Interop.Excel.XlConsolidationFunction.xlProduct:
                                                functionBuilder.Append("PRODUCT(");
                                                break;

                                            case Microsoft.Office.Interop.Excel.XlConsolidationFunction.xlStDev:
                                                functionBuilder.Append("STDEV.S(");
                                                break;

                                            case Microsoft.Office.Interop.Excel.XlConsolidationFunction.xlStDevP:
                                                functionBuilder.Append("STDEV.P(");
                                                break;

                                            case Microsoft.Office.Interop.Excel.XlConsolidationFunction.xlSum:
                                                functionBuilder.Append("SUM(");
                                                break;

                                            case Microsoft.Office.Interop.Excel.XlConsolidationFunction.xlVar:
                                                functionBuilder.Append("VAR.S(");
                                                break;

                                            case Microsoft.Office.Interop.Excel.XlConsolidationFunction.xlVarP:
                                                functionBuilder.Append("VAR.P(");
                                                break;

                                            case Microsoft.Office.Interop.Excel.XlConsolidationFunction.xlAverage:
                                                functionBuilder.Append("AVERAGE(");
                                                break;

                                            case Microsoft.Office.Interop.Excel.XlConsolidationFunction.xlDistinctCount:
                                                // A distinct count wraps two calls, giving
                                                // "COUNTA(RemoveDuplicates.SK(C2))", so two
                                                // parentheses must close.
                                                functionBuilder.Append("COUNTA(RemoveDuplicates.SK(");
                                                bracketsCount = 2;

                                                break;
                                            // Any unlisted function becomes the literal 1 with no
                                            // cell reference, which keeps the argument list well
                                            // formed.
                                            default:
                                                functionBuilder.Append("1");
                                                bracketsCount = 0;
                                                break;
                                        }

                                        if (bracketsCount != 0)
                                        {
                                            functionBuilder.Append(dataCellByHeader[pf.SourceName]);
                                            for (int j = 0; j < bracketsCount; j++)
                                                functionBuilder.Append(")");
                                        }
                                    }
                                }
                                // The first parenthesis closes Report.SK and the second closes
                                // PivotTable.SK.
                                functionBuilder.Append(")");
                                functionBuilder.Append(")");

                                var function = functionBuilder.ToString();
                                // Shifts the pivot's full range down one row and shortens it by
                                // one, so the top row is excluded. For example, TableRange2
                                // covering rows 3 to 12 yields rows 4 to 12.
                                var pivotSourceRange = p.TableRange2.Resize[p.TableRange2.Rows.Count - 1].Offset[1, 0];
                                // Converts Excel's 1-based position and counts into zero-based
                                // inclusive bounds. Row 4 with 9 rows gives a first row of 3 and a
                                // last row of 4 + 9 - 2 = 11.
                                var resultRangeArea = new Area(pivotSourceRange.Row - 1,
                                                               pivotSourceRange.Row + pivotSourceRange.Rows.Count - 2,
                                                               pivotSourceRange.Column - 1,
                                                               pivotSourceRange.Column + pivotSourceRange.Columns.Count - 2);
                                handler._setPivotTable(pivotSourceRange.Worksheet.Name, resultRangeArea, function);
                            }
                        }
                    }
                }

                // Also returned when the workbook has no pivot tables or none qualify.
                return ErrorCode.Success;
            }
            catch (NativeException)
            {
                // Native failures are returned without logging; only other exceptions are logged.
                return ErrorCode.NativeException;
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex, null);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
		/// Populates an Excel worksheet such that user can view PrilaNex generated spreadsheet
		/// </summary>
        /// <param name="sheetName">Name of the sheet whose contents needs to be updated in Excel</param>
        /// <param name="handlerPtr">C# CalculationHandler instance</param>
		/// <param name="worksheetAddress">Native Worksheet instance</param>
		/// <param name="startRow">Row to start population from</param>
		/// <param name="endRow">Row to population upto to</param>
		/// <param name="startCol">Start column</param>
		/// <param name="endCol">End column</param>
		/// <param name="valuesAlso">If non-zero, the constant values are also populated, otherwise only formulas are populated</param>
        /// <returns>Error code indicating if the call succeeded, and if not the reason for the error</returns>
        public static ErrorCode PopulateSheet(IntPtr handlerPtr,
                                               string sheetName,
											   IntPtr worksheetAddress,
											   int startRow,
											   int endRow,
											   int startCol,
											   int endCol,
											   int valuesAlso)
        {
            try
            {
                dynamic app = ExcelDnaUtil.Application;
                Microsoft.Office.Interop.Excel.Workbook wb = app.ActiveWorkbook;

                sheetName = GetRawSheetName(sheetName);

                Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
                // A missing sheet or other lookup failure is passed straight back to the caller.
                var errorCode = GetWorksheet(wb, sheetName, out worksheet);
                if (errorCode != ErrorCode.Success)
                    return errorCode;

                // Set this sheet as the selected sheet.
                using (var selectSheetHelper = new SheetSelectionHelper(worksheet))
                {
                    // Update the area we want to populate
                    Range usedRange = worksheet.UsedRange;
					// Defaults of 0 and -1 mean the whole dimension. "cropped" records whether
					// either dimension was narrowed, in which case usedRange is rebuilt below.
					var cropped = false;
                    if (startRow != 0 || endRow != -1)
                    {
                        // Clamps the request to the used range, converting Excel's 1-based Row to
                        // zero-based. For a used range B3:F20 (Row 3, 18 rows) and a request for
                        // rows 0 to 100, this gives startRow = max(0, 2) = 2 and endRow = min(100,
                        // 3 + 18 - 2) = 19.
                        startRow = Math.Max(startRow, usedRange.Row - 1);
                        endRow = Math.Min((endRow == -1) ? Int32.MaxValue : endRow, usedRange.Row + usedRange.Rows.Count - 1 - 1);
                        // A request that falls entirely outside the used range counts as success
                        // with nothing populated.
                        if (startRow > endRow)
                            return ErrorCode.Success;

                        cropped = true;
                    }
                    if (startCol != 0 || endCol != -1)
                    {
                        startCol = Math.Max(startCol, usedRange.Column - 1);
                        endCol = Math.Min((endCol == -1) ? Int32.MaxValue : endCol, usedRange.Column + usedRange.Columns.Count - 1 - 1);
                        if (startCol > endCol)
                            return ErrorCode.Success;

                        cropped = true;
                    }

                    // Prevent populating entire usedRange unless we need to
                    if (cropped)
                    {
                        // When only columns were narrowed, the rows still hold their defaults, so
                        // they are set to the full used-range rows; the same applies to columns
                        // when only rows were narrowed.
                        if (endRow == -1)
                        {
                            startRow = usedRange.Row - 1;
                            endRow = usedRange.Row + usedRange.Rows.Count - 1 - 1;
                        }
                        if (endCol == -1)
                        {
                            startCol = usedRange.Column - 1;
                            endCol = usedRange.Column + usedRange.Columns.Count - 1 - 1;
                        }
                        // Converts back to 1-based cell indices and inclusive sizes. Rows 2 to 19
                        // become Cells[3, ...] resized to 18 rows.
                        usedRange = (worksheet.Cells._Default[startRow + 1, startCol + 1] as Range).Resize[endRow - startRow + 1, endCol - startCol + 1];
                    }

                    // Constants are written before formulas. A zero valuesAlso skips them
                    // entirely.
                    if (valuesAlso != 0)
                        PopulateConstants(worksheetAddress, usedRange);
                    // Any error while clearing AutoFilterMode is swallowed, so the formula pass
                    // still runs.
                    try
                    {
                        if (worksheet.AutoFilterMode)
                            worksheet.AutoFilterMode = false;
                    }
                    catch
                    {
                    }

                    // Runs on the possibly narrowed range while the sheet selection set above is
                    // still active.
                    PopulateFormulas(sheetName, handlerPtr, worksheetAddress, usedRange);
                }
                return ErrorCode.Success;
            }
            catch (NativeException)
            {
                return ErrorCode.NativeException;
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex, null);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// Gathers the constant cells of the range and hands each contiguous area to
        /// PopulateConstantsRecursive separately.
        /// </summary>
        private static void PopulateConstants(IntPtr worksheetAddress, Microsoft.Office.Interop.Excel.Range usedRange)
		{
			var constantRange = SpecialCells(usedRange, Microsoft.Office.Interop.Excel.XlCellType.xlCellTypeConstants);
            // A null result means there are no constants to copy, and the method then does
            // nothing.
            if (constantRange != null)
			{
				foreach (Microsoft.Office.Interop.Excel.Range areaRange in constantRange.Areas)
				{
					var rows = areaRange.Rows.Count;
					var cols = areaRange.Columns.Count;

					PopulateConstantsRecursive(worksheetAddress, areaRange);
				}
			}
		}
	}
}
