// Part of the native engine stand-in: SpreadsheetCoreHost, the engine's host of one workbook on the
// servers (006 Workbook.Run and Workbook.Analyze). The workbook is an EngineWorkbook: values set are
// kept and read back, every other cell gives the value saved in the file. A run calculates nothing:
// it reports each sheet's formula cells through the run's callbacks (a status saying they keep their
// saved values, and the progress), hands each SendEmail.SK call to the sendEmail callback (arguments
// read as analyze reads them), polls for cancellation between sheets, writes the diagnostics
// workbook when asked (the workbook with its current values; no other file) and returns Success or
// Cancelled. Analyze lists the workbook's database functions.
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
                    foreach (Match call in SendEmailFunction.Matches(MaskStrings(f.formula)))
                        SendEmail(sendEmail, Arguments(f.formula, call.Index + call.Length).Select(a => ArgumentValue(workbook, sheet, a)).ToList());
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
            return OverallRunStatus.Success;
        }

        /// <summary>
        /// Calls sendEmail with one SendEmail.SK call's arguments (from, to, subject, body,
        /// attachments, cc, bcc, file path, config name, retain, retry period, in reply to, append
        /// trail, header names, header values, relaxed validation): to, cc and bcc each as a one-cell
        /// array of the argument's text (blank when none); the body as plain text; no attachments
        /// or headers (blank values).
        /// </summary>
        static void SendEmail(IntPtr sendEmail, List<string> args)
        {
            string Arg(int i) => string.IsNullOrEmpty(args.ElementAtOrDefault(i)) ? null : args[i];
            IntPtr Addresses(int i) => Arg(i) == null ? EngineValues.Scalar() : EngineValues.Array(new object[,] { { Arg(i) } });
            IntPtr[] values = { Addresses(1), EngineValues.Scalar(), Addresses(5), Addresses(6), EngineValues.Scalar() };
            double.TryParse(Arg(10), NumberStyles.Float, CultureInfo.InvariantCulture, out double retryPeriod);
            double.TryParse(Arg(15), NumberStyles.Float, CultureInfo.InvariantCulture, out double relaxed);
            try
            {
                Callback<SendEmailCallback>(sendEmail, IntPtr.Zero, Arg(0), values[0], Arg(2), Arg(3), 0, values[1], values[2], values[3], Arg(8),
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
        static readonly Regex SendEmailFunction = new Regex(@"(?<![\w.])(?:_xll\.)?SendEmail\.SK\s*\(", RegexOptions.IgnoreCase);
        static readonly Regex DatabaseObject = new Regex(@"^(?:_xll\.)?Sql(Table|Proc|Query)\.SK\s*\(", RegexOptions.IgnoreCase);
        static readonly Regex CellReference = new Regex(@"^(?:(?:'((?:[^']|'')+)'|([\w.]+))!)?\$?([A-Za-z]{1,3})\$?(\d+)$");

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

        /// <summary>A text literal's text, a cell reference's value (blank: null), else the argument as written.</summary>
        static string ArgumentValue(EngineWorkbook workbook, string sheet, string arg)
        {
            if (arg == null)
                return null;
            if (arg.Length >= 2 && arg[0] == '"' && arg[arg.Length - 1] == '"')
                return arg.Substring(1, arg.Length - 2).Replace("\"\"", "\"");
            Match reference = CellReference.Match(arg);
            string refSheet = reference.Groups[1].Success ? reference.Groups[1].Value.Replace("''", "'") : reference.Groups[2].Success ? reference.Groups[2].Value : sheet;
            if (!reference.Success || !workbook.HasSheet(refSheet))
                return arg;
            int col = reference.Groups[3].Value.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);
            object value = workbook[refSheet, int.Parse(reference.Groups[4].Value, CultureInfo.InvariantCulture) - 1, col - 1];
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
