/*
 * Backs native-callable data functions: deleting table rows that match input key values,
 * extracting tables from HTML, and reading number formats from an Excel workbook. Deletes stage
 * the key rows in a temporary table tagged with each row's index, then join it against the target
 * table and write one result row per input row. HTML input is parsed with CsQuery and handed to
 * WebParser, whose table fills a native result array. An EPPlus package is kept alive behind a
 * GCHandle pointer, so OpenExcelPackage must run before GetFormatToApply, and CloseExcelPackage
 * ends its life.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Diagnostics.Contracts;
using System.Xml.Serialization;
using Newtonsoft.Json;
using CsQuery;
using CsQuery.ExtensionMethods;
using QuickGraph;
using QuickGraph.Algorithms;
using QuickGraph.Algorithms.Search;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using PrilaNex.AppModel.Excel;
using PrilaNex.AppModel.PrilaNexNet;
using NpgsqlTypes;
using Npgsql;
using FileMode = System.IO.FileMode;
using OfficeOpenXml;

namespace PrilaNex.net
{
	internal static partial class DataFunctions
	{
		/// <summary>
		/// Builds a delete command with one unvalued parameter per batch column, numbered from 1.
		/// Reflection reaches the builder's GetParameterName and GetParameterPlaceholder, which may
		/// be non-public. For columns A and B the text reads "delete from T where (A = p1 or (p1 is
		/// null and A is null)) AND (B = p2 or ...)", so a null parameter matches a null column.
		/// </summary>
		internal static DbCommand CreateDeleteCommand(DbCommandBuilder builder, ScopedDbConnection connection, string tableName, IList<string> batchColumns)
		{
			var nameMethod = builder.GetType().GetMethod("GetParameterName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(int) }, null);
			var holderMethod = builder.GetType().GetMethod("GetParameterPlaceholder", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

			var cmd = connection.CreateCommand();
			// A timeout of 0 lets the command run with no time limit.
			cmd.CommandTimeout = 0;
			cmd.Transaction = connection.Transaction;
			cmd.CommandText = "delete from " + tableName + " where " + string.Join(" AND ", batchColumns.Select((colName, i) =>
			{
				// The Select adds parameters as it goes, and string.Join enumerates it once. Each
				// parameter is therefore added once, in column order, matching its placeholder
				// index.
				var paramName = nameMethod.Invoke(builder, new object[] { i + 1 });
				var placeholder = holderMethod.Invoke(builder, new object[] { i + 1 });
				var cmdParam = cmd.CreateParameter();
				cmdParam.ParameterName = (string)paramName;
				cmd.Parameters.Add(cmdParam);
				var quotedColName = builder.QuoteIdentifier(colName);
				return string.Format("({0} = {1} or ({2} is null and {3} is null))", quotedColName, placeholder, placeholder, quotedColName);
			}));
			return cmd;
		}

		/// <summary>
		/// Stages the key rows in a temporary table, deletes every table row that joins to one of
		/// them, and fills result with one row per input row. Column 0 holds "DELETE" or "NONE",
		/// and the remaining columns hold the deleted row's output values or DeleteCondition
		/// errors.
		/// </summary>
		private static ErrorCode DeleteRowsFromDBTable(IntPtr argsPtr, string table, List<DbColumnInfo> keyCols, List<DbColumnInfo> allCols, List<DbColumnInfo> outputCols, int rows, int cols, IntPtr rowReaderPtr, ExpressionValue result, ScopedDbConnection connection, out string errorMsg)
		{
			errorMsg = "";

			var sqlCommand = string.Empty;
			var transaction = connection.Transaction;
			// SQL Server treats a "#" prefix as a session-local temporary table, while PostgreSQL
			// gets a plain name.
			var tempTableName = (transaction is SqlTransaction) ? "#Temp" : "Temp__";
			var uidCol = "sk..uid";
			var escapedUidCol = EscapeIdentifier(uidCol);

			EscapeIdentifier("sk..action");
			GetColumnCollation(
				argsPtr, 
				table, 
				keyCols, 
				connection.Connection, 
				transaction
			);

			// -- 2. Manage temporary table pre-requisites
			var tableCols = new List<DbColumnInfo>() { new DbColumnInfo(uidCol, "int") };
			// The uid column comes first. The delete reads it back as the result row index, so it
			// must carry each input row's zero-based position.
			tableCols.AddRange(keyCols);
			CreateTempTable(argsPtr, tempTableName, tableCols, connection);

			// With no rows the temporary table stays empty, the join matches nothing, and every
			// result row becomes "NONE".
			if (rows > 0)
			{
				try
				{
					if (connection.Type == DatabaseType.Sql)
					{
						BulkCopySQLServer(argsPtr, tempTableName, connection, keyCols, rows, cols, rowReaderPtr, escapedUidCol);
					}
					else
					{
						BulkCopyPostgreSql(argsPtr, tempTableName, connection, keyCols, rows, cols, rowReaderPtr, escapedUidCol);
					}
				}
				catch (Exception e) when (!(e is NativeException))
				{
					// The bulk copy may have failed because an input value could not be converted to the column type.
					// Check the input values against the expected types; if none of them is at fault, rethrow.
					char[] types;
					if (transaction is SqlTransaction)
					{
						types = keyCols.Select(info => MapSQLServerDbType(info.BaseType)).ToArray();
					}
					else
					{
						types = keyCols.Select(info => MapPostgreDbType(pgDbTypes[info.BaseType])).ToArray();
					}

					// A non-Success code means a bad input value was found and reported through
					// result and errorMsg. Otherwise the original exception is rethrown unchanged.
					var r = CheckTypesOfInputValues(argsPtr, e, rows, cols, rowReaderPtr, keyCols, types, result, ref errorMsg);

					if (r != ErrorCode.Success)
					{
						return r;
					}
					throw;
				}
			}

			// -- 5. Execute Sql Query to get and display the results of deletion
			var joinClause = string.Join(" AND ", keyCols.Select(info => $"dst.{info.EscapedName} = src.{info.EscapedName}"));

			if (transaction is SqlTransaction)
			{
				var addParams = string.Join("", outputCols.Select(c => ", deleted." + c.EscapedName));
				// OUTPUT yields the source uid followed by each output column's deleted value.
				sqlCommand = $@"
DELETE dst
OUTPUT src.{escapedUidCol}{addParams}
FROM {tempTableName} as src INNER JOIN {table} as dst ON {joinClause};";
			}
			else //Postgre
			{
				// RETURNING can read dst columns after the delete, giving the same layout as SQL
				// Server's OUTPUT.
				var addParams = string.Join("", outputCols.Select(c => ", dst." + c.EscapedName)); //don't low-case the parameters
				sqlCommand =
$@"
delete from {table} as dst
using {tempTableName} as src
where {joinClause}
returning src.{escapedUidCol}{addParams};
";
			}

			// The statement runs on the transaction's own connection, so connection.Transaction
			// must be set.
			using (var dataReaderWrapper = ExecuteSqlQuery(sqlCommand, argsPtr, transaction.Connection, transaction, CommandBehavior.Default))
			{
				PrilaNexNative._checkCancellationAndReportProgress(argsPtr);

				var dataReader = dataReaderWrapper.Reader;
				int numCols = dataReader.FieldCount;

				// Convert ExpressionValue of scalar to array form 
				result.ConvertToArray(rows, numCols, false, false);

				while (dataReader.Read())
				{
					object value = CellValueFromDatabaseValue(dataReader, 0);
					// guarantees the value will not be null, and only 
					// can be a float
					int resultRow = (int)((double)value);

					// If one key matches several table rows, the same result row is written once
					// per match and the last one read stays.
					result.SetArrayCellValue(resultRow, 0, "DELETE");

					for (int i = 1; i < numCols; i++)
					{
						value = CellValueFromDatabaseValue(dataReader, i);
						result.SetArrayCellValue(resultRow, i, value);
					}
				}
			}
			// Rows were ignored if they were not outputted. 
			// Mark them as ignored
			for (int i = 0; i < rows; i++)
			{
				// An input row that matched nothing still has no value in column 0. With two
				// output columns it becomes "NONE" followed by two DeleteCondition errors.
				if (result.GetArrayCellValue(i, 0) == null)
				{
					result.SetArrayCellValue(i, 0, "NONE");

					for (int j = 1; j <= outputCols.Count; j++)
						result.SetArrayCellValue(i, j, ErrorType.DeleteCondition.ToErrorWrapper());
				}
			}

			return ErrorCode.Success;
		}

		private static IEnumerable<string[,]> GetPatterns(IntPtr patternPtr)
		{
			var searchPatterns = new ExpressionValue(patternPtr);

			// A single pattern array is wrapped so callers always receive a sequence.
			if (searchPatterns.Sequence == null)
				return new string[][,] { searchPatterns.GetStringArray() };

			return searchPatterns.Sequence.Select(v => v.GetStringArray()).ToArray();
		}

		private static CQ CreateCsQueryObject(IntPtr argsPtr, string fileLocation, out bool isFile)
		{
			// Any absolute URI, including a rooted local path, is treated as a file. Anything else
			// is parsed as HTML markup.
			if (Uri.TryCreate(fileLocation, UriKind.Absolute, out Uri uri))
			{
				isFile = true;
				var resolvedPath = PrilaNexNative._resolveFilePath(argsPtr, fileLocation, FileAccessPurpose.Read);

				FileStream fileStream = null;
				try
				{
					fileStream = new FileStream(resolvedPath, FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
					// CQ.Create consumes the stream before the finally block disposes it.
					return CQ.Create(fileStream);
				}
				catch (FileNotFoundException)
				{
					// Only a missing file is translated. Other I/O failures propagate as they are.
					throw new FunctionStatusException(-112004, $"The {StructuredMessage.FilePath(fileLocation)} does not exist");
				}
				finally
				{
					fileStream?.Dispose();
				}
			}

			isFile = false;
			try
			{
				return CQ.Create(fileLocation);
			}
			catch
			{
				throw new FunctionStatusException(-112007, "The input to DataFromHtml is not valid html");
			}
		}

		public static ErrorCode QueryHtmlFile(IntPtr argsPtr, string fileLocation, out int isFile, int width, string selector, IntPtr patternPtr, int tableNumber, IntPtr resultPtr, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
		{
			int localErrorCode = 0;
			string error = null;
			var result = new ExpressionValue(resultPtr);

			statusCode = 0;
			var fileTest = false;
			// ParseHtml reports its own failures through localErrorCode and error instead of
			// throwing. Execute only turns exceptions into errorMsgPtr and statusCode.
			var funResult = Execute(out errorMsgPtr, out errorMsgLength, out statusCode, () =>
			{
				CQ cq = CreateCsQueryObject(argsPtr, fileLocation, out fileTest);
				var searchPatterns = GetPatterns(patternPtr);
				ParseHtml(resultPtr, width, selector, tableNumber, searchPatterns, cq, out localErrorCode, out error);
			});
			// isFile is reported even when Execute failed, once CreateCsQueryObject has set it.
			isFile = fileTest ? 1 : 0;
			if (funResult == ErrorCode.Success && error != null)
			{
				// A parser error message replaces the empty message Execute leaves after success.
				StringMarshaler.SendToNative(error, out errorMsgPtr, out errorMsgLength);
			}
			// A failure Execute caught keeps its statusCode; otherwise the parser's own code is given.
			if (statusCode == 0)
				statusCode = localErrorCode;
			return funResult;
		}

		private static void ParseHtml(IntPtr resultPtr, int width, string selector, int tableNumber, IEnumerable<string[,]> patterns, CQ cq, out int errorCode, out string error)
		{
			error = null;

			errorCode = 0;
			var result = new ExpressionValue(resultPtr);

			// The first three results each leave a #VALUE error scalar and a distinct negative
			// code.
			var parser = new WebParser(cq, selector, patterns);
			switch (parser.parserResult())
			{
				case WebParser.WebParserResult.RootIsInvalid:
					errorCode = -112001;
					error = "Root selector is invalid";
					result.SetScalarValue(ErrorType.Value.ToErrorWrapper());
					return;
				case WebParser.WebParserResult.SelectorIsInvalid:
					errorCode = -112002;
					error = "Column selectors are invalid";
					result.SetScalarValue(ErrorType.Value.ToErrorWrapper());
					return;
				case WebParser.WebParserResult.DifferentTypeElementsError:
					errorCode = -112003;
					error = "Queried elements are not of same type";
					result.SetScalarValue(ErrorType.Value.ToErrorWrapper());
					return;
				default:
					// Return table if no errors
					var separateResults = parser.GetTable(tableNumber - 1);

					if (separateResults.Count == 0)
					{
						errorCode = -112005;
						error = "File doesn't contain tables satisfying the given constraints";
						result.SetScalarValue(ErrorType.GetData.ToErrorWrapper());
					}
					else
					{
						var rows = separateResults.Count;
						// A positive width fixes the column count. Otherwise the widest row sets
						// it, so rows of 2 and 4 cells give 4 columns, with shorter rows padded by
						// empty strings and longer ones cut off.
						var cols = width > 0 ? width : separateResults.Max(r => r.Count);
						result.ConvertToArray(rows, cols, false, false);

						for (var i = 0; i < rows; i++)
						{
							var row = separateResults[i];
							for (var j = 0; j < cols; j++)
							{
								result.SetArrayCellValue(i, j, row.ElementAtOrDefault(j)?.Value ?? string.Empty);
							}
						}
					}
					break;
			}
		}

		// This function is to match the format to predefined
		// groups in group choice
		public static string SimplifyFormat(string localFormat)
		{
			// "General" returns null. "[Red]#,##0.00_);(#,##0.00)" loses its bracket to give
			// "#,##0.00_);(#,##0.00)", then drops "_", parentheses and the rest to give
			// "#,##0.00;#,##0.00", and keeps "#,##0.00".
			string simpleFormat = null;
			if (localFormat != "General")
			{
				// unnecessary attributes 
				simpleFormat = Regex.Replace(localFormat, @"\[.*?\]", "");
				// strip padding, repetition, quote and whitespace characters
				simpleFormat = Regex.Replace(simpleFormat, @"_|\(|\)|\*|\""|\s|\?", "");
				// keep only the first section of the format
				simpleFormat = Regex.Match(simpleFormat, @"^([^;]*)").Groups[0].Value;
			}

			return simpleFormat;
		}

		// This function is to determine the number formats
		// of target results from excel
		public static ErrorCode GetFormatToApply(
			IntPtr argsPtr,
			Area area,
			string sheetName,
			IntPtr packagePtr,
			IntPtr resultPtr
		)
		{
			// packagePtr must be a handle returned by OpenExcelPackage and not yet closed.
			return Execute(() => {
				if (area.Rows == 0 || area.Cols == 0)
				{
					// if there is no target query 
					// then 0 rows or 0 cols would
					// trigger index out of range
					return;
				}

				var pckgHandle = GCHandle.FromIntPtr(packagePtr);
				ExcelPackage package = (ExcelPackage)pckgHandle.Target;

				// Locate the excelworksheet given by contenxt
				ExcelWorksheet _ws = package.Workbook.Worksheets[sheetName];
				// convert the output ptr to expValObj
				ExpressionValue result = new ExpressionValue(resultPtr);
				// The result array gets one cell per target cell, holding that cell's simplified
				// format.
				result.ConvertToArray(area.Rows, area.Cols, false, false);

				// transfer all the formats to expValue
				ExcelRange formatRange;
				// target rage's startRow is zero-based
				int _startRow = area.StartRow + 1;
				// target rage's startCol is zero-based
				int _startCol = area.StartCol + 1;
				// load into expValObj rows-by-rows from package
				for (int r = 0; r < area.Rows; r++)
				{
					for (int c = 0; c < area.Cols; c++)
					{
						// EPPlus cells are one-based, so an area starting at row 0 and column 0
						// begins at Cells[1, 1], which is A1.
						formatRange = _ws.Cells[_startRow + r, _startCol + c];

						result.SetArrayCellValue(
							r,
							c,
							SimplifyFormat(formatRange.Style.Numberformat.Format)
						);
					}
				}
			}, argsPtr);
		}

		/// <summary>
		/// GCHandle.Alloc keeps the package reachable until CloseExcelPackage frees it. If Execute
		/// fails, packagePtr stays IntPtr.Zero.
		/// </summary>
		public static ErrorCode OpenExcelPackage(string workbookPath, out IntPtr packagePtr)
		{
			IntPtr resPtr = default(IntPtr);
			var result = Execute(() =>
			{
				var pckgHandle = GCHandle.Alloc(new ExcelPackage(new FileInfo(workbookPath), PrilaNexNative._getTempDataPath()));
				resPtr = GCHandle.ToIntPtr(pckgHandle);
			}, new IntPtr());
			packagePtr = resPtr;
			return result;
		}

		public static ErrorCode CloseExcelPackage(IntPtr packagePtr)
		{
			var result = Execute(() =>
			{
				// The handle is freed before disposal. The package is still held by the local
				// variable, so freeing it first has no effect on the Dispose call.
				var pckgHandle = GCHandle.FromIntPtr(packagePtr);
				ExcelPackage excelPackage = (ExcelPackage)pckgHandle.Target;
				pckgHandle.Free();
				excelPackage?.Dispose();
			}, new IntPtr());

			return ErrorCode.Success;
		}
	}
}
