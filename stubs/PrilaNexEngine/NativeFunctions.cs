// Part of the native engine stand-in: the engine functions it provides, by the name of their
// CallbackInfo field. Values live in unmanaged memory laid out as PrilaNex.net.ExpressionValue
// reads them (a 32-byte header: type, payload, rows, columns, flags, chunk count; arrays in chunks
// of ExpressionValue.ValuesPerChunk 16-byte cells); strings are UTF-8, as the engine keeps them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using PrilaNex.net;

namespace PrilaNex.Engine
{
    /// <summary>A status the add-in reported to the engine (code, and the message set for it).</summary>
    public class StatusReport
    {
        public int Code { get; set; }
        public string Message { get; set; }
        /// <summary>The engine's handle of the function call it was reported for (argsPtr).</summary>
        internal IntPtr Args { get; set; }
    }

    public static class EngineState
    {
        /// <summary>Relative file paths of functions resolve against this folder (the workbook's).</summary>
        public static string BaseFolder { get; set; } = Environment.CurrentDirectory;
        public static string TempDataPath { get; set; } = Path.GetTempPath();
        public static string ToolsParentPath { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
        public static int MaxChunksInMemory { get; set; }
        public static List<StatusReport> StatusReports { get; } = new List<StatusReport>();
        /// <summary>Defined names the add-in gave the engine: the workbook's or worksheet's handle, the name and its formula.</summary>
        public static List<Tuple<IntPtr, string, string>> NamedVariables { get; } = new List<Tuple<IntPtr, string, string>>();
    }

    internal static partial class NativeFunctions
    {
        const int Blank = 0, Number = 3, AllocString = 5, Array = 8;
        const int HeaderSize = 32, CellSize = 16, PayloadOffset = 8, RowsOffset = 16, ColsOffset = 20, FlagsOffset = 24, ChunksOffset = 28;
        const int ExpandableFlag = 1, SequenceFlag = 2;
        static int ValuesPerChunk => ExpressionValue.ValuesPerChunk;

        // ---- values ----

        internal static IntPtr Create() => PrilaNexNative_createExpressionValue();

        internal static void Destroy(IntPtr value) => PrilaNexNative_destroyExpressionValue(value);

        static IntPtr PrilaNexNative_createExpressionValue()
        {
            IntPtr value = Marshal.AllocHGlobal(HeaderSize);
            for (int i = 0; i < HeaderSize; i += 4)
                Marshal.WriteInt32(value, i, 0);
            return value;
        }

        static void PrilaNexNative_createExpressionValueArray(IntPtr valuePtr, int rows, int cols, int expandable, int isSequence)
        {
            FreeContent(valuePtr);
            Marshal.WriteInt32(valuePtr, Array);
            Marshal.WriteInt32(valuePtr, RowsOffset, rows);
            Marshal.WriteInt32(valuePtr, ColsOffset, cols);
            Marshal.WriteInt32(valuePtr, FlagsOffset, (expandable != 0 ? ExpandableFlag : 0) | (isSequence != 0 ? SequenceFlag : 0));
            Marshal.WriteInt32(valuePtr, ChunksOffset, 0);
            Marshal.WriteIntPtr(valuePtr, PayloadOffset, IntPtr.Zero);
            EnsureCapacity(valuePtr, (long)rows * cols);
            if (isSequence != 0)
                for (long i = 0; i < (long)rows * cols; i++)
                    SetNested(Cell(valuePtr, i), PrilaNexNative_createExpressionValue());
        }

        static void PrilaNexNative_appendRowToExpressionValue(IntPtr valuePtr, out int reload)
        {
            int rows = Marshal.ReadInt32(valuePtr, RowsOffset), cols = Marshal.ReadInt32(valuePtr, ColsOffset);
            if ((Marshal.ReadInt32(valuePtr, FlagsOffset) & ExpandableFlag) == 0)
                throw new InvalidOperationException("The value is no expandable array");
            reload = EnsureCapacity(valuePtr, (long)(rows + 1) * cols) ? 1 : 0;
            Marshal.WriteInt32(valuePtr, RowsOffset, rows + 1);
        }

        static void PrilaNexNative_loadChunk(IntPtr valuePtr, int index, out int unloadedIndex)
        {
            // Every chunk stays in memory here, so none is unloaded.
            unloadedIndex = -1;
        }

        static void PrilaNexNative_setMaxChunksInMemory(int limit)
        {
            EngineState.MaxChunksInMemory = limit;
        }

        static void PrilaNexNative_destroyExpressionValue(IntPtr valuePtr)
        {
            FreeContent(valuePtr);
            Marshal.FreeHGlobal(valuePtr);
        }

        static string PrilaNexNative_getCellValueString(IntPtr cellValuePtr)
        {
            IntPtr text = Marshal.ReadIntPtr(cellValuePtr, PayloadOffset);
            if (text == IntPtr.Zero)
                return "";
            int length = 0;
            while (Marshal.ReadByte(text, length) != 0)
                length++;
            var bytes = new byte[length];
            Marshal.Copy(text, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        static void PrilaNexNative_setOutCellValueString(IntPtr value, string str)
        {
            if (Marshal.ReadInt32(value) == AllocString)
                Marshal.FreeHGlobal(Marshal.ReadIntPtr(value, PayloadOffset));
            if (str == null)
            {
                Marshal.WriteInt64(value, PayloadOffset, 0);
                Marshal.WriteInt32(value, Blank);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            IntPtr text = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, text, bytes.Length);
            Marshal.WriteByte(text, bytes.Length, 0);
            Marshal.WriteIntPtr(value, PayloadOffset, text);
            Marshal.WriteInt32(value, AllocString);
        }

        /// <summary>
        /// The stand-in's row reader (the rows of a range the engine hands an export) is an array
        /// value: row `row` is copied into the 1 x n row value; past the last row nothing is copied.
        /// </summary>
        static void PrilaNexNative_fetchRowFromRowReader(IntPtr rowReaderPtr, int row, IntPtr rowPtr)
        {
            int rows = Marshal.ReadInt32(rowReaderPtr, RowsOffset), cols = Marshal.ReadInt32(rowReaderPtr, ColsOffset);
            if (Marshal.ReadInt32(rowReaderPtr) != Array || row < 0 || row >= rows)
                return;
            int rowCols = Marshal.ReadInt32(rowPtr, ColsOffset);
            for (int c = 0; c < cols && c < rowCols; c++)
            {
                IntPtr from = Cell(rowReaderPtr, (long)row * cols + c), to = Cell(rowPtr, c);
                if (Marshal.ReadInt32(from) == AllocString)
                    PrilaNexNative_setOutCellValueString(to, PrilaNexNative_getCellValueString(from));
                else
                {
                    if (Marshal.ReadInt32(to) == AllocString)
                        PrilaNexNative_setOutCellValueString(to, null);
                    Marshal.WriteInt64(to, PayloadOffset, Marshal.ReadInt64(from, PayloadOffset));
                    Marshal.WriteInt32(to, Marshal.ReadInt32(from));
                }
            }
        }

        /// <summary>Grows the chunk table to hold count cells; true when the table moved.</summary>
        static bool EnsureCapacity(IntPtr valuePtr, long count)
        {
            int chunks = Marshal.ReadInt32(valuePtr, ChunksOffset);
            int needed = (int)((count + ValuesPerChunk - 1) / ValuesPerChunk);
            if (needed <= chunks)
                return false;
            IntPtr oldTable = Marshal.ReadIntPtr(valuePtr, PayloadOffset);
            IntPtr table = Marshal.AllocHGlobal(Math.Max(1, needed) * IntPtr.Size);
            for (int i = 0; i < needed; i++)
            {
                IntPtr chunk;
                if (i < chunks)
                    chunk = Marshal.ReadIntPtr(oldTable, i * IntPtr.Size);
                else
                {
                    chunk = Marshal.AllocHGlobal(ValuesPerChunk * CellSize);
                    for (int b = 0; b < ValuesPerChunk * CellSize; b += 8)
                        Marshal.WriteInt64(chunk, b, 0);
                }
                Marshal.WriteIntPtr(table, i * IntPtr.Size, chunk);
            }
            if (oldTable != IntPtr.Zero)
                Marshal.FreeHGlobal(oldTable);
            Marshal.WriteIntPtr(valuePtr, PayloadOffset, table);
            Marshal.WriteInt32(valuePtr, ChunksOffset, needed);
            return true;
        }

        static IntPtr Cell(IntPtr valuePtr, long index)
        {
            IntPtr table = Marshal.ReadIntPtr(valuePtr, PayloadOffset);
            IntPtr chunk = Marshal.ReadIntPtr(table, (int)(index / ValuesPerChunk) * IntPtr.Size);
            return chunk + (int)(index % ValuesPerChunk) * CellSize;
        }

        static void SetNested(IntPtr cell, IntPtr nested)
        {
            Marshal.WriteIntPtr(cell, PayloadOffset, nested);
            Marshal.WriteInt32(cell, 9);
        }

        /// <summary>Frees the strings, nested values and chunks a value holds, leaving it blank.</summary>
        static void FreeContent(IntPtr valuePtr)
        {
            int type = Marshal.ReadInt32(valuePtr);
            if (type == AllocString)
                Marshal.FreeHGlobal(Marshal.ReadIntPtr(valuePtr, PayloadOffset));
            else if (type == Array)
            {
                int chunks = Marshal.ReadInt32(valuePtr, ChunksOffset);
                long count = (long)chunks * ValuesPerChunk;
                IntPtr table = Marshal.ReadIntPtr(valuePtr, PayloadOffset);
                for (long i = 0; i < count; i++)
                {
                    IntPtr cell = Cell(valuePtr, i);
                    int cellType = Marshal.ReadInt32(cell);
                    if (cellType == AllocString)
                        Marshal.FreeHGlobal(Marshal.ReadIntPtr(cell, PayloadOffset));
                    else if (cellType >= Array)
                        PrilaNexNative_destroyExpressionValue(Marshal.ReadIntPtr(cell, PayloadOffset));
                }
                for (int i = 0; i < chunks; i++)
                    Marshal.FreeHGlobal(Marshal.ReadIntPtr(table, i * IntPtr.Size));
                if (table != IntPtr.Zero)
                    Marshal.FreeHGlobal(table);
            }
            for (int i = 0; i < HeaderSize; i += 4)
                Marshal.WriteInt32(valuePtr, i, 0);
        }

        // ---- paths, status and progress ----

        /// <summary>A thread's own temp folder (the servers give each run's thread one), else the process's.</summary>
        [ThreadStatic]
        static string threadTempDataPath;

        static void PrilaNexNative_setTempDataPath(string path, int threadLocal)
        {
            if (threadLocal != 0)
                threadTempDataPath = path;
            else
                EngineState.TempDataPath = path;
        }

        static string PrilaNexNative_getTempDataPath() => threadTempDataPath ?? EngineState.TempDataPath;

        static string PrilaNexNative_getToolsParentPath() => EngineState.ToolsParentPath;

        static void SpreadsheetCoreHost_setToolParentPath(string toolsParentPath) => EngineState.ToolsParentPath = toolsParentPath;

        /// <summary>A relative path is taken from the workbook's folder; the folder of a path to write is made when asked.</summary>
        static string PrilaNexNative_resolveFilePath(IntPtr argsPtr, string filePath, FileAccessPurpose purpose, int createDirectory)
        {
            if (string.IsNullOrEmpty(filePath))
                return filePath;
            string path = Path.GetFullPath(Path.Combine(EngineState.BaseFolder, filePath.Replace('\\', Path.DirectorySeparatorChar)));
            if (createDirectory != 0)
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        /// <summary>Nobody cancels a run of the stand-in, so the function returns.</summary>
        static void PrilaNexNative_checkCancellationAndReportProgress(IntPtr argsPtr)
        {
        }

        /// <summary>Records a status; the returned handle takes its message (setStatusMessage).</summary>
        static IntPtr PrilaNexNative_reportStatus(IntPtr argsPtr, int statusCode)
        {
            lock (EngineState.StatusReports)
            {
                EngineState.StatusReports.Add(new StatusReport { Code = statusCode, Args = argsPtr });
                return new IntPtr(EngineState.StatusReports.Count);
            }
        }

        static void PrilaNexNative_setStatusMessage(IntPtr msgPtr, string msg)
        {
            lock (EngineState.StatusReports)
                EngineState.StatusReports[msgPtr.ToInt32() - 1].Message = msg;
        }

        /// <summary>Downloads a URL to a file; the result is the path, or null with the error.</summary>
        static string PrilaNexNative_downloadUrlToFile(string url, string path, out string error)
        {
            try
            {
                using (var client = new WebClient())
                    client.DownloadFile(url, path);
                error = null;
                return path;
            }
            catch (WebException e)
            {
                error = e.Message;
                return null;
            }
        }

        /// <summary>
        /// An HTTP request: headers are a two-column value (name, value); the body is a
        /// two-column value sent as a form ("form-data") or a scalar sent as JSON ("json"), as a
        /// form already encoded ("form-urlencoded") or as text.
        /// Gives the response body and status; a failed connection gives status 0 and the error.
        /// </summary>
        static string PrilaNexNative_getHttpResponse(string url, string method, string postFormat, IntPtr postData, IntPtr headers, int checkForServerCertRev, out HttpStatusCode statusCode, out string errorMsg, out string errorCode)
        {
            errorMsg = errorCode = null;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (headers != IntPtr.Zero)
            {
                object[,] headerRows = new ExpressionValue(headers).GetArray();
                for (int i = 0; i < headerRows.GetLength(0); i++)
                    if (headerRows[i, 0] is string name && !string.IsNullOrEmpty(name))
                    {
                        if (name == HttpRequestHeader.Accept.ToString())
                            request.Accept = headerRows[i, 1] as string;
                        else
                            request.Headers[name] = headerRows[i, 1] as string;
                    }
            }
            try
            {
                if (postData != IntPtr.Zero)
                {
                    var body = new ExpressionValue(postData);
                    string text;
                    if (postFormat == "form-data")
                    {
                        object[,] fields = body.GetArray();
                        var pairs = new List<string>();
                        for (int i = 0; i < fields.GetLength(0); i++)
                            pairs.Add(Uri.EscapeDataString(Convert.ToString(fields[i, 0])) + "=" + Uri.EscapeDataString(Convert.ToString(fields[i, 1])));
                        text = string.Join("&", pairs);
                        request.ContentType = "application/x-www-form-urlencoded";
                    }
                    else
                    {
                        text = Convert.ToString(body.ScalarValue);
                        request.ContentType = postFormat == "json" ? "application/json" : postFormat == "form-urlencoded" ? "application/x-www-form-urlencoded" : "text/plain";
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    using (var stream = request.GetRequestStream())
                        stream.Write(bytes, 0, bytes.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    statusCode = response.StatusCode;
                    return reader.ReadToEnd();
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse failed)
            {
                statusCode = failed.StatusCode;
                errorMsg = failed.StatusDescription;
                using (var reader = new StreamReader(failed.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (WebException e)
            {
                statusCode = 0;
                errorMsg = e.Message;
                errorCode = e.Status.ToString();
                return null;
            }
        }

        static readonly Regex A1Reference = new Regex(@"(?<![A-Za-z0-9_.!""])(\$?)([A-Z]{1,3})(\$?)(\d+)(?![A-Za-z0-9_(])");

        /// <summary>The formula's A1 references in R1C1 style, relative to the 0-based cell (row, col).</summary>
        static string PrilaNexNative_convertFormulaToRC(string formula, int row, int col)
        {
            return A1Reference.Replace(formula, m =>
            {
                int r = int.Parse(m.Groups[4].Value), c = 0;
                foreach (char ch in m.Groups[2].Value)
                    c = c * 26 + (ch - 'A' + 1);
                string rs = m.Groups[3].Value == "$" ? "R" + r : r == row + 1 ? "R" : "R[" + (r - row - 1) + "]";
                string cs = m.Groups[1].Value == "$" ? "C" + c : c == col + 1 ? "C" : "C[" + (c - col - 1) + "]";
                return rs + cs;
            });
        }

        // ---- the worksheet engine ----

        /// <summary>The ';'-separated names of the engine's functions that return arrays: the stand-in computes no worksheet functions.</summary>
        static string CalculationHandler_getArrayFunctionNames() => string.Empty;

        /// <summary>A workbook-level defined name, recorded against the engine's workbook handle.</summary>
        static void CalculationHandler_setBookNamedVariable(IntPtr workbookPtr, string name, string formula)
        {
            lock (EngineState.NamedVariables)
                EngineState.NamedVariables.Add(Tuple.Create(workbookPtr, name, formula));
        }

        /// <summary>A sheet-level defined name, recorded against the engine's worksheet handle.</summary>
        static void CalculationHandler_setSheetNamedVariable(IntPtr pWorksheet, string name, string formula)
        {
            lock (EngineState.NamedVariables)
                EngineState.NamedVariables.Add(Tuple.Create(pWorksheet, name, formula));
        }

        // ---- Excel's C API ----

        /// <summary>xlEventRegister: TRUE; the stand-in calls no registered macro.</summary>
        static double XlCall_EventRegister(string name, int eventId) => 1;

        // ---- licence: the stand-in holds no licence and has no licence server ----

        static void LicenseManager_getDetails(out string validity, out int validityDay, out int validityMonth, out int validityYear, out string name, out string email, out string organization, out string jobTitle, out string industry, out string city, out string country, out SKU sku, out string activationKey)
        {
            validity = name = email = organization = jobTitle = industry = city = country = activationKey = string.Empty;
            validityDay = validityMonth = validityYear = 0;
            sku = SKU.Trial;
        }

        static string LicenseManager_activate(string name, string email, string organization, string jobTitle, string industry, string city, string country, string activationKey)
        {
            return "This engine cannot activate a licence.";
        }

        static string LicenseManager_loadLicenseResponse(string path)
        {
            return "This engine cannot load a licence response.";
        }

        static string LicenseManager_getIdentifier(out int debug)
        {
            debug = 0;
            return Environment.MachineName;
        }

        /// <summary>The engine's version: the add-in assembly's (major.minor.build.revision).</summary>
        static string LicenseManager_getVersionStr() => typeof(CallbackInfo).Assembly.GetName().Version.ToString();
    }
}
