// Part of the native engine stand-in: SpreadsheetCoreHost, the engine's host of one workbook on the
// servers (006 Workbook.Run and Workbook.Analyze). The workbook is an EngineWorkbook: values set are
// kept and read back, every other cell gives the value saved in the file. A run calculates no
// worksheet functions: it reports each sheet's formula cells through the run's callbacks (a status
// saying they keep their saved values, and the progress) and hands each call of the functions the
// runner serves (SendEmail.SK, StartActivity.SK, QueueActivity.SK, WaitForActivity.SK, StoreFile.SK,
// LoadFile.SK, GetCurrentUser.SK, WaitForInput.SK, CreateDocumentLink.SK, GrantRight.SK), cell by
// cell, to its callback (arguments read as analyze reads them); the result the callback gives becomes
// the cell's value (an array fills the cells from it on), which later cells and the outputs read. The
// statuses a call reports (its callback's error, or those the add-in reports for it) are the run's
// for its cell; after an error the cell takes #VALUE!. The run polls for cancellation between
// sheets, writes the diagnostics workbook when asked (the workbook with its current values; no
// other file) and returns Success, SucceededWarn after a reported status, or Cancelled. Analyze lists the workbook's database functions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using PrilaNex.AppModel;
using PrilaNex.net;

namespace PrilaNex.Engine
{
    internal static partial class NativeFunctions
    {
        // The run's callbacks, as Workbook.Run hands them (its ExternalMethods).
        delegate void ReportStatusCallback([MarshalAs(UnmanagedType.LPWStr)] string sheetName, int row, int col, int statusCode, StatusCategory category, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string firstMsg, int numOccurrences);

        delegate void ReportProgressCallback([MarshalAs(UnmanagedType.LPWStr)] string sheetName, int row, int col, int active, int complete);

        delegate int ShouldCancelCallback();

        delegate int SendEmailCallback(IntPtr argsPtr, [MarshalAs(UnmanagedType.LPWStr)] string from, IntPtr to, [MarshalAs(UnmanagedType.LPWStr)] string subject, [MarshalAs(UnmanagedType.LPWStr)] string emailBody, int isHtml, IntPtr emailAttachments, IntPtr cc, IntPtr bcc, [MarshalAs(UnmanagedType.LPWStr)] string configName, int retain, double retryPeriod, [MarshalAs(UnmanagedType.LPWStr)] string inReplyToPath, int appendTrail, IntPtr msgHeaders, int relaxedValidation);

        delegate long StartActivityCallback([MarshalAs(UnmanagedType.LPWStr)] string activityUniqueId, IntPtr inputsAddress, [MarshalAs(UnmanagedType.LPWStr)] string condition, out IntPtr errorMessagePtr, out int errorMessageLength);

        delegate int WaitForActivityCallback(IntPtr activityRunId, out IntPtr statusPtr, out int statusLength, IntPtr outputNamesPtr, IntPtr outputsPtr, out IntPtr errorMessagePtr, out int errorMessageLength);

        delegate int StoreFileCallback([MarshalAs(UnmanagedType.LPWStr)] string filePath, [MarshalAs(UnmanagedType.LPWStr)] string schemaName, [MarshalAs(UnmanagedType.LPWStr)] string tableName, out IntPtr fileIdPtr, out int fileLength, out IntPtr errorMessagePtr, out int errorMessageLength);

        delegate int LoadFileCallback([MarshalAs(UnmanagedType.LPWStr)] string fileId, out IntPtr filePtr, out int fileLength, out IntPtr errorMessagePtr, out int errorMessageLength);

        delegate int GetCurrentUserCallback(IntPtr details, IntPtr result, out IntPtr errorMessagePtr, out int errorMessageLength);

        delegate void WaitForInputCallback([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string message, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string key, int timeout, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string inputType, IntPtr resultPtr);

        delegate void CreateDocumentLinkCallback(IntPtr argsPtr, [MarshalAs(UnmanagedType.LPWStr)] string type, [MarshalAs(UnmanagedType.LPWStr)] string sourceName, [MarshalAs(UnmanagedType.LPWStr)] string relativePath, [MarshalAs(UnmanagedType.LPWStr)] string description, IntPtr resultPtr);

        delegate void GrantRightCallback(IntPtr argsPtr, IntPtr rightNamePtr, IntPtr userIdsPtr, IntPtr roleNamesPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string keyColumnName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))] string keyColumnValue);

        /// <summary>The last handle given to a function call of a run (its argsPtr).</summary>
        static long lastCall;

        /// <summary>The workbook of the file, or no handle (zero) when the file cannot be read as a workbook.</summary>
        static IntPtr SpreadsheetCoreHost_setupWorkbook(string workbookPath)
        {
            return EngineWorkbook.Open(workbookPath)?.ToHandle() ?? IntPtr.Zero;
        }

        static void SpreadsheetCoreHost_destroy(IntPtr instance)
        {
            EngineWorkbook.Free(instance);
        }

        /// <summary>
        /// The value's cell (i, j) goes to cell (row + i, col + j) (a scalar is one cell); cells of
        /// the rectangle the value does not reach are cleared. A sheet the workbook lacks is refused.
        /// </summary>
        static void SpreadsheetCoreHost_setRangeValues(IntPtr instance, string sheetName, int row, int col, int height, int width, IntPtr values)
        {
            EngineWorkbook workbook = EngineWorkbook.FromHandle(instance);
            if (!workbook.HasSheet(sheetName))
                throw new ArgumentException("The workbook has no sheet " + sheetName);
            var value = new ExpressionValue(values);
            for (int i = 0; i < height; i++)
                for (int j = 0; j < width; j++)
                {
                    object cell = i < value.Rows && j < value.Cols ? value.GetArrayCellValue(i, j) : null;
                    workbook[sheetName, row + i, col + j] = cell is ErrorWrapper error ? error.ToErrorType() : cell == Type.Missing || cell is ExpressionValue ? null : cell;
                }
        }

        /// <summary>
        /// The rectangle's values as an array. A height or width of 0 takes the range's extent: the
        /// cells right of (row, col) up to the first blank, the rows down to the first blank row; an
        /// empty extent gives #NULL!, a sheet the workbook lacks #REF!.
        /// </summary>
        static void SpreadsheetCoreHost_getCalculatedValues(IntPtr instance, string sheetName, int row, int col, int height, int width, IntPtr expressionValuePtr)
        {
            EngineWorkbook workbook = EngineWorkbook.FromHandle(instance);
            var result = new ExpressionValue(expressionValuePtr);
            if (!workbook.HasSheet(sheetName))
            {
                result.SetScalarValue(ErrorType.Ref);
                return;
            }
            if (width == 0)
                while (workbook[sheetName, row, col + width] != null)
                    width++;
            if (height == 0)
                while (width > 0 && Enumerable.Range(col, width).Any(c => workbook[sheetName, row + height, c] != null))
                    height++;
            if (height == 0 || width == 0)
            {
                result.SetScalarValue(ErrorType.Null);
                return;
            }
            result.ConvertToArray(height, width);
            for (int i = 0; i < height; i++)
                for (int j = 0; j < width; j++)
                    result.SetArrayCellValue(i, j, workbook[sheetName, row + i, col + j]);
        }

        static OverallRunStatus SpreadsheetCoreHost_runWorkbook(IntPtr instance, string diagWbFileName, IntPtr redirectedPaths, IntPtr reportStatus, IntPtr reportProgress, IntPtr shouldCancel, IntPtr startActivity, IntPtr waitForActivity, IntPtr sendEmail, IntPtr storeFile, IntPtr loadFile, IntPtr getCurrentUser, IntPtr waitForInput, IntPtr createDocumentLink, IntPtr grantRight)
        {
            EngineWorkbook workbook = EngineWorkbook.FromHandle(instance);
            var callbacks = new Dictionary<string, IntPtr>(StringComparer.OrdinalIgnoreCase)
            {
                ["SendEmail"] = sendEmail, ["StartActivity"] = startActivity, ["QueueActivity"] = startActivity, ["WaitForActivity"] = waitForActivity,
                ["StoreFile"] = storeFile, ["LoadFile"] = loadFile, ["GetCurrentUser"] = getCurrentUser, ["WaitForInput"] = waitForInput,
                ["CreateDocumentLink"] = createDocumentLink, ["GrantRight"] = grantRight,
            };
            bool failed = false;
            foreach (string sheet in workbook.SheetNames)
            {
                if ((int)Callback<ShouldCancelCallback>(shouldCancel) != 0)
                    return OverallRunStatus.Cancelled;
                var formulas = workbook.Formulas.Where(f => f.sheet == sheet).ToList();
                if (formulas.Count == 0)
                    continue;
                Callback<ReportStatusCallback>(reportStatus, sheet, formulas[0].row, formulas[0].col, 0, StatusCategory.Info,
                    "The engine stand-in calculates no formulas: formula cells keep the values saved in the workbook", formulas.Count);
                Callback<ReportProgressCallback>(reportProgress, sheet, formulas.Last().row, formulas.Last().col, 0, formulas.Count);
                foreach (var f in formulas)
                    foreach (Match call in RunnerFunction.Matches(MaskStrings(f.formula)))
                    {
                        var args = Arguments(f.formula, call.Index + call.Length);
                        IntPtr argsPtr = new IntPtr(System.Threading.Interlocked.Increment(ref lastCall));
                        object result = RunnerCall(call.Groups[1].Value, callbacks[call.Groups[1].Value], argsPtr, workbook, sheet, args, out int code, out string error);
                        List<StatusReport> reports;
                        lock (EngineState.StatusReports)
                            reports = EngineState.StatusReports.Where(r => r.Args == argsPtr).ToList();
                        if (code != 0)
                            reports.Add(new StatusReport { Code = code, Message = error });
                        foreach (var report in reports)
                            Callback<ReportStatusCallback>(reportStatus, sheet, f.row, f.col, Math.Abs(report.Code), report.Code < 0 ? StatusCategory.Error : StatusCategory.Warning, report.Message, 1);
                        failed |= reports.Count > 0;
                        SetResult(workbook, sheet, f.row, f.col, reports.Any(r => r.Code < 0) ? ErrorType.Value : result);
                    }
            }
            if (diagWbFileName != null)
            {
                // The file the run generates, in the thread's temp folder, is redirected from the
                // workbook's Outputs folder (redirected paths: target, temp file, create folder, copy).
                string temp = System.IO.Path.Combine(PrilaNexNative_getTempDataPath(), diagWbFileName);
                workbook.SaveAs(temp);
                var redirections = new ExpressionValue(redirectedPaths);
                redirections.ConvertToArray(1, 4);
                redirections.SetArrayCellValue(0, 0, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(workbook.Path), "Outputs", diagWbFileName));
                redirections.SetArrayCellValue(0, 1, temp);
                redirections.SetArrayCellValue(0, 2, true);
                redirections.SetArrayCellValue(0, 3, false);
            }
            return failed ? OverallRunStatus.SucceededWarn : OverallRunStatus.Success;
        }

        /// <summary>
        /// Hands one call of a function the runner serves to its callback, with the arguments as
        /// the function takes them (the callback's order; a relative file path from the workbook's
        /// folder): StartActivity.SK(name, unique id, inputs...) and QueueActivity.SK(name, unique
        /// id, condition, inputs...) start or queue the activity with the inputs as a sequence of
        /// values; WaitForActivity.SK(run id), StoreFile.SK(path, schema, table), LoadFile.SK(file
        /// id), GetCurrentUser.SK(details..., Headers.SK(0) for a header row), WaitForInput.SK(message,
        /// key, timeout, input type), CreateDocumentLink.SK(type, source, relative path,
        /// description), GrantRight.SK(right, user ids, role names, key column, key value). Gives
        /// the cell's new value (null: the cell keeps its value); a code other than 0 with the
        /// callback's error is a failed call.
        /// </summary>
        static object RunnerCall(string function, IntPtr callback, IntPtr argsPtr, EngineWorkbook workbook, string sheet, List<string> args, out int code, out string error)
        {
            string Text(int i) => ArgumentValue(workbook, sheet, args.ElementAtOrDefault(i));
            string Path(int i) => Text(i) == null ? null : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(workbook.Path), Text(i));
            code = 0;
            error = null;
            object[] call;
            switch (function.ToLowerInvariant())
            {
                case "sendemail":
                    SendEmail(callback, argsPtr, args.Select(a => ArgumentValue(workbook, sheet, a)).ToList());
                    return null;
                case "startactivity":
                case "queueactivity":
                    bool queue = function.Equals("QueueActivity", StringComparison.OrdinalIgnoreCase);
                    var inputArgs = args.Skip(queue ? 3 : 2).ToList();
                    using (var inputs = new ExpressionValue())
                    {
                        if (inputArgs.Count == 0)
                            inputs.SetScalarValue(Type.Missing);
                        else
                            inputs.ConvertToArray(1, inputArgs.Count, false, true);
                        for (int i = 0; i < inputArgs.Count; i++)
                            SetValue(inputs.Sequence[i], ArgumentCells(workbook, sheet, inputArgs[i]));
                        call = new object[] { Text(1), inputs.Address, queue ? Text(2) : null, IntPtr.Zero, 0 };
                        long runId = (long)Callback<StartActivityCallback>(callback, call);
                        error = Received(call, 3);
                        code = runId < 0 ? (int)runId : 0;
                        return runId < 0 ? null : (object)(double)runId;
                    }
                case "waitforactivity":
                    using (var runId = new ExpressionValue())
                    using (var names = new ExpressionValue())
                    using (var outputs = new ExpressionValue())
                    {
                        runId.SetScalarValue(ArgumentCells(workbook, sheet, args.ElementAtOrDefault(0))[0, 0]);
                        call = new object[] { runId.Address, IntPtr.Zero, 0, names.Address, outputs.Address, IntPtr.Zero, 0 };
                        code = (int)Callback<WaitForActivityCallback>(callback, call);
                        string status = Received(call, 1);
                        error = Received(call, 5);
                        return status;
                    }
                case "storefile":
                    call = new object[] { Path(0), Text(1), Text(2), IntPtr.Zero, 0, IntPtr.Zero, 0 };
                    code = (int)Callback<StoreFileCallback>(callback, call);
                    string fileId = Received(call, 3);
                    error = Received(call, 5);
                    return fileId;
                case "loadfile":
                    call = new object[] { Text(0), IntPtr.Zero, 0, IntPtr.Zero, 0 };
                    code = (int)Callback<LoadFileCallback>(callback, call);
                    string loaded = Received(call, 1);
                    error = Received(call, 3);
                    return loaded;
                case "getcurrentuser":
                    var details = args.TakeWhile(a => !Headers.IsMatch(a)).Select(a => ArgumentValue(workbook, sheet, a)).ToList();
                    using (var detailsValue = new ExpressionValue())
                    using (var result = new ExpressionValue())
                    {
                        detailsValue.SetArrayValue(details);
                        call = new object[] { detailsValue.Address, result.Address, IntPtr.Zero, 0 };
                        code = (int)Callback<GetCurrentUserCallback>(callback, call);
                        error = Received(call, 2);
                        object[,] user = Cells(result);
                        if (!args.Any(a => Headers.Match(a).Groups[1].Value.Trim().Length > 0) || code != 0)
                            return user;
                        var withHeaders = new object[2, user.GetLength(1)];
                        for (int c = 0; c < user.GetLength(1); c++)
                        {
                            withHeaders[0, c] = details.ElementAtOrDefault(c);
                            withHeaders[1, c] = user[0, c];
                        }
                        return withHeaders;
                    }
                case "waitforinput":
                    using (var result = new ExpressionValue())
                    {
                        double.TryParse(Text(2), NumberStyles.Float, CultureInfo.InvariantCulture, out double timeout);
                        Callback<WaitForInputCallback>(callback, Text(0), Text(1), (int)timeout, Text(3), result.Address);
                        return Cells(result);
                    }
                case "createdocumentlink":
                    using (var result = new ExpressionValue())
                    {
                        Callback<CreateDocumentLinkCallback>(callback, argsPtr, Text(0), Text(1), Text(2), Text(3), result.Address);
                        return Cells(result);
                    }
                default: // grantright
                    using (var right = new ExpressionValue())
                    using (var userIds = new ExpressionValue())
                    using (var roleNames = new ExpressionValue())
                    {
                        right.SetScalarValue(Text(0));
                        // Ids and role names are read from an array's first column: one cell is a one-cell array.
                        if (!string.IsNullOrEmpty(args.ElementAtOrDefault(1)))
                            userIds.CopyFromArray(ArgumentCells(workbook, sheet, args[1]));
                        if (!string.IsNullOrEmpty(args.ElementAtOrDefault(2)))
                            roleNames.CopyFromArray(ArgumentCells(workbook, sheet, args[2]));
                        Callback<GrantRightCallback>(callback, argsPtr, right.Address, userIds.Address, roleNames.Address, Text(3), Text(4));
                        return null;
                    }
            }
        }

        /// <summary>A text the add-in handed back (UTF-16 and its length, freed here); null when none.</summary>
        static string Received(object[] call, int index)
        {
            var text = (IntPtr)call[index];
            if (text == IntPtr.Zero)
                return null;
            string value = Marshal.PtrToStringUni(text, (int)call[index + 1]);
            Marshal.FreeCoTaskMem(text);
            return value;
        }

        /// <summary>A value's cells as the workbook keeps them (errors as ErrorType, blanks as null).</summary>
        static object[,] Cells(ExpressionValue value)
        {
            object[,] cells = new ExpressionValue(value.Address).GetArray();
            for (int r = 0; r < cells.GetLength(0); r++)
                for (int c = 0; c < cells.GetLength(1); c++)
                    cells[r, c] = cells[r, c] is ErrorWrapper e ? e.ToErrorType() : cells[r, c] == Type.Missing || cells[r, c] is ExpressionValue ? null : cells[r, c];
            return cells;
        }

        /// <summary>The value becomes the one cell, or the array of cells.</summary>
        static void SetValue(ExpressionValue value, object[,] cells)
        {
            if (cells.Length == 1)
                value.SetScalarValue(cells[0, 0]);
            else
                value.CopyFromArray(cells);
        }

        /// <summary>A call's result into the sheet from (row, col): one value, or an array's cells (nothing for null).</summary>
        static void SetResult(EngineWorkbook workbook, string sheet, int row, int col, object result)
        {
            if (result is object[,] cells)
            {
                for (int r = 0; r < cells.GetLength(0); r++)
                    for (int c = 0; c < cells.GetLength(1); c++)
                        workbook[sheet, row + r, col + c] = cells[r, c];
            }
            else if (result != null)
                workbook[sheet, row, col] = result;
        }

        /// <summary>
        /// Calls sendEmail with one SendEmail.SK call's arguments (from, to, subject, body,
        /// attachments, cc, bcc, file path, config name, retain, retry period, in reply to, append
        /// trail, header names, header values, relaxed validation): to, cc and bcc each as a one-cell
        /// array of the argument's text (blank when none); the body as plain text; no attachments
        /// or headers (blank values).
        /// </summary>
        static void SendEmail(IntPtr sendEmail, IntPtr argsPtr, List<string> args)
        {
            string Arg(int i) => string.IsNullOrEmpty(args.ElementAtOrDefault(i)) ? null : args[i];
            IntPtr Addresses(int i) => Arg(i) == null ? EngineValues.Scalar() : EngineValues.Array(new object[,] { { Arg(i) } });
            IntPtr[] values = { Addresses(1), EngineValues.Scalar(), Addresses(5), Addresses(6), EngineValues.Scalar() };
            double.TryParse(Arg(10), NumberStyles.Float, CultureInfo.InvariantCulture, out double retryPeriod);
            double.TryParse(Arg(15), NumberStyles.Float, CultureInfo.InvariantCulture, out double relaxed);
            try
            {
                Callback<SendEmailCallback>(sendEmail, argsPtr, Arg(0), values[0], Arg(2), Arg(3), 0, values[1], values[2], values[3], Arg(8),
                    "TRUE".Equals(Arg(9), StringComparison.OrdinalIgnoreCase) ? 1 : 0, retryPeriod, Arg(11), "FALSE".Equals(Arg(12), StringComparison.OrdinalIgnoreCase) ? 0 : 1, values[4], relaxed > 0 ? 1 : 0);
            }
            finally
            {
                foreach (IntPtr value in values)
                    EngineValues.Free(value);
            }
        }

        /// <summary>Calls a function pointer the add-in handed the engine.</summary>
        static object Callback<T>(IntPtr function, params object[] args) where T : Delegate
        {
            // Mono gives back the add-in's own delegate for a pointer it made, whatever type is asked for.
            try
            {
                return Marshal.GetDelegateForFunctionPointer(function, typeof(T)).DynamicInvoke(args);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        static readonly Regex DatabaseFunction = new Regex(@"(?<![\w.])(?:_xll\.)?(DataFromDatabase|ExportToDatabase|DeleteRowsFromTable)\.SK\s*\(", RegexOptions.IgnoreCase);
        static readonly Regex RunnerFunction = new Regex(@"(?<![\w.])(?:_xll\.)?(SendEmail|StartActivity|QueueActivity|WaitForActivity|StoreFile|LoadFile|GetCurrentUser|WaitForInput|CreateDocumentLink|GrantRight)\.SK\s*\(", RegexOptions.IgnoreCase);
        static readonly Regex Headers = new Regex(@"^(?:_xll\.)?Headers\.SK\s*\((.*)\)$", RegexOptions.IgnoreCase);
        static readonly Regex DatabaseObject = new Regex(@"^(?:_xll\.)?Sql(Table|Proc|Query)\.SK\s*\(", RegexOptions.IgnoreCase);
        static readonly Regex CellReference = new Regex(@"^(?:(?:'((?:[^']|'')+)'|([\w.]+))!)?\$?([A-Za-z]{1,3})\$?(\d+)(?::\$?([A-Za-z]{1,3})\$?(\d+))?$");

        /// <summary>
        /// Appends one row to the result (6 columns) for each call of a database function in the
        /// workbook's formulas (DataFromDatabase.SK, ExportToDatabase.SK, DeleteRowsFromTable.SK,
        /// whose arguments are the connection name, the connection string and the object:
        /// SqlTable.SK([schema,] name), SqlProc.SK(schema, name, arguments...) or SqlQuery.SK(text)):
        /// the function, connection name, connection string, object type (Table, Procedure or
        /// Query), schema and name (of a query, its text). An argument held in a cell is the cell's value.
        /// </summary>
        static void SpreadsheetCoreHost_analyze(IntPtr instance, IntPtr resultPtr)
        {
            EngineWorkbook workbook = EngineWorkbook.FromHandle(instance);
            var result = new ExpressionValue(resultPtr);
            foreach (var (sheet, _, _, formula) in workbook.Formulas)
            {
                foreach (Match call in DatabaseFunction.Matches(MaskStrings(formula)))
                {
                    List<string> args = Arguments(formula, call.Index + call.Length);
                    var info = new string[6];
                    info[0] = call.Groups[1].Value + ".SK";
                    info[1] = ArgumentValue(workbook, sheet, args.ElementAtOrDefault(0));
                    info[2] = ArgumentValue(workbook, sheet, args.ElementAtOrDefault(1));
                    string target = args.ElementAtOrDefault(2) ?? "";
                    Match obj = DatabaseObject.Match(target);
                    if (obj.Success)
                    {
                        var objArgs = Arguments(target, obj.Length).Select(a => ArgumentValue(workbook, sheet, a)).ToList();
                        switch (obj.Groups[1].Value.ToLowerInvariant())
                        {
                            case "table":
                                info[3] = "Table";
                                info[4] = objArgs.Count > 1 ? objArgs[0] : null;
                                info[5] = objArgs.LastOrDefault();
                                break;
                            case "proc":
                                info[3] = "Procedure";
                                info[4] = objArgs.ElementAtOrDefault(0);
                                info[5] = objArgs.ElementAtOrDefault(1);
                                break;
                            default:
                                info[3] = "Query";
                                info[5] = objArgs.ElementAtOrDefault(0);
                                break;
                        }
                    }
                    result.AppendRow();
                    for (int c = 0; c < info.Length; c++)
                        result.SetArrayCellValue(result.Rows - 1, c, info[c]);
                }
            }
        }

        /// <summary>The formula with the text of its string literals blanked, so names are found outside them only.</summary>
        static string MaskStrings(string formula)
        {
            char[] chars = formula.ToCharArray();
            bool quoted = false;
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] == '"')
                    quoted = !quoted;
                else if (quoted)
                    chars[i] = ' ';
            }
            return new string(chars);
        }

        /// <summary>The arguments of the call whose list starts at start (after its "("), as written.</summary>
        static List<string> Arguments(string text, int start)
        {
            var args = new List<string>();
            int depth = 0, from = start;
            bool quoted = false;
            for (int i = start; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"')
                    quoted = !quoted;
                else if (quoted)
                    continue;
                else if (c == '(' || c == '{')
                    depth++;
                else if ((c == ')' || c == '}') && depth > 0)
                    depth--;
                else if (c == ')' || c == ',' && depth == 0)
                {
                    args.Add(text.Substring(from, i - from).Trim());
                    if (c == ')')
                        break;
                    from = i + 1;
                }
            }
            return args;
        }

        /// <summary>A text literal's text, a cell reference's value (of a range, its first cell's; blank: null), else the argument as written.</summary>
        static string ArgumentValue(EngineWorkbook workbook, string sheet, string arg)
        {
            if (arg == null)
                return null;
            if (arg.Length >= 2 && arg[0] == '"' && arg[arg.Length - 1] == '"')
                return arg.Substring(1, arg.Length - 2).Replace("\"\"", "\"");
            object[,] cells = Referenced(workbook, sheet, arg);
            if (cells == null)
                return arg;
            return cells[0, 0] == null ? null : Convert.ToString(cells[0, 0], CultureInfo.InvariantCulture);
        }

        /// <summary>An argument's cells: a reference's values, else the one value it is (a number literal as a number).</summary>
        static object[,] ArgumentCells(EngineWorkbook workbook, string sheet, string arg)
        {
            return Referenced(workbook, sheet, arg ?? "")
                ?? new[,] { { double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : (object)ArgumentValue(workbook, sheet, arg) } };
        }

        /// <summary>The values of the cell or range the argument refers to (blank: null); null when it is no reference to a sheet of the workbook.</summary>
        static object[,] Referenced(EngineWorkbook workbook, string sheet, string arg)
        {
            Match reference = CellReference.Match(arg);
            string refSheet = reference.Groups[1].Success ? reference.Groups[1].Value.Replace("''", "'") : reference.Groups[2].Success ? reference.Groups[2].Value : sheet;
            if (!reference.Success || !workbook.HasSheet(refSheet))
                return null;
            int Column(Group letters) => letters.Value.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1) - 1;
            int row = int.Parse(reference.Groups[4].Value, CultureInfo.InvariantCulture) - 1, col = Column(reference.Groups[3]);
            int lastRow = reference.Groups[6].Success ? int.Parse(reference.Groups[6].Value, CultureInfo.InvariantCulture) - 1 : row;
            int lastCol = reference.Groups[5].Success ? Column(reference.Groups[5]) : col;
            var cells = new object[lastRow - row + 1, lastCol - col + 1];
            for (int r = 0; r < cells.GetLength(0); r++)
                for (int c = 0; c < cells.GetLength(1); c++)
                    cells[r, c] = workbook[refSheet, row + r, col + c];
            return cells;
        }
    }
}
