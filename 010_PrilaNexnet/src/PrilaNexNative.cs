/*
 * Exposes native library functions as static managed methods, each of which calls through a
 * delegate created from a function pointer in CallbackInfo. Initialize must run first, because it
 * fills every static delegate field, and a wrapper called before it dereferences a null field and
 * throws NullReferenceException. Unlike DefFuncCalculationInfo, these calls take any native object
 * they work on as an explicit IntPtr argument. Strings cross the boundary either as LPWStr or
 * through the custom StringMarshaler, chosen separately for each parameter. Every wrapper turns an
 * SEHException into a NativeException.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace PrilaNex.net
{
    internal class PrilaNexNative
    {
        /// <summary>
        /// Stores the pointer as given, with no validation.
        /// </summary>
        public PrilaNexNative(IntPtr ptr)
        {
            Ptr = ptr;
        }

        public IntPtr Ptr { get; private set; }

        /// <summary>
        /// Builds every delegate from its matching CallbackInfo pointer. A zero pointer makes
        /// Marshal.GetDelegateForFunctionPointer throw ArgumentNullException, and a signature that
        /// differs from the native function is not detected here; it only misbehaves when called.
        /// Running this again replaces the delegates for all callers.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo)
        {
            d_getCellValueString = (getCellValueStringDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_getCellValueString, typeof(getCellValueStringDelegate));
            d_fetchRowFromRowReader = (fetchRowFromRowReaderDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_fetchRowFromRowReader, typeof(fetchRowFromRowReaderDelegate));
            d_setOutCellValueString = (setOutCellValueStringDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_setOutCellValueString, typeof(setOutCellValueStringDelegate));
            d_downloadUrlToFile = (downloadUrlToFileDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_downloadUrlToFile, typeof(downloadUrlToFileDelegate));
            d_getHttpResponse = (getHttpResponseDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_getHttpResponse, typeof(getHttpResponseDelegate));
            d_createExpressionValue = (createExpressionValueDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_createExpressionValue, typeof(createExpressionValueDelegate));
            d_createExpressionValueArray = (createExpressionValueArrayDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_createExpressionValueArray, typeof(createExpressionValueArrayDelegate));
            d_appendRowToExpressionValue = (appendRowToExpressionValueDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_appendRowToExpressionValue, typeof(appendRowToExpressionValueDelegate));
            d_loadChunk = (loadChunkDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_loadChunk, typeof(loadChunkDelegate));
            d_destroyExpressionValue = (destroyExpressionValueDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_destroyExpressionValue, typeof(destroyExpressionValueDelegate));
            d_convertFormulaToRC = (convertFormulaToRCDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_convertFormulaToRC, typeof(convertFormulaToRCDelegate));
            d_setTempDataPath = (setTempDataPathDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_setTempDataPath, typeof(setTempDataPathDelegate));
            d_getTempDataPath = (getTempDataPathDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_getTempDataPath, typeof(getTempDataPathDelegate));
            d_getToolsParentPath = (getToolsParentPathDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_getToolsParentPath, typeof(getToolsParentPathDelegate));
            d_resolveFilePath = (resolveFilePathDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_resolveFilePath, typeof(resolveFilePathDelegate));
            d_getExportRegions = (getExportRegionsDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_getExportRegions, typeof(getExportRegionsDelegate));
            d_processOptions = (processOptionsDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_processOptions, typeof(processOptionsDelegate));
            d_fixSourceFormula = (fixSourceFormulaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_fixSourceFormula, typeof(fixSourceFormulaDelegate));
            d_setMaxChunksInMemory = (setMaxChunksInMemoryDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_setMaxChunksInMemory, typeof(setMaxChunksInMemoryDelegate));
            d_checkCancellationAndReportProgress = (checkCancellationAndReportProgressDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_checkCancellationAndReportProgress, typeof(checkCancellationAndReportProgressDelegate));
            d_reportStatus = (reportStatusDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_reportStatus, typeof(reportStatusDelegate));
            d_setStatusMessage = (setStatusMessageDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.PrilaNexNative_setStatusMessage, typeof(setStatusMessageDelegate));
        }

        /// <summary>
        /// None of the delegates in this class carry UnmanagedFunctionPointer, so the runtime uses
        /// its default platform calling convention rather than ThisCall, and any native object is
        /// an ordinary first argument.
        /// </summary>
        private delegate void appendRowToExpressionValueDelegate(IntPtr valuePtr, out int reload);

        private delegate void checkCancellationAndReportProgressDelegate(IntPtr argsPtr);

        /// <summary>
        /// Both the formula and the result are LPWStr, a null-terminated UTF-16 string. For a
        /// returned LPWStr, the interop marshaler copies the text and then frees the native buffer
        /// with CoTaskMemFree, so native code must allocate it in a way that call can release.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        private delegate string convertFormulaToRCDelegate([MarshalAs(UnmanagedType.LPWStr)] string formula, int row, int col);

        /// <summary>
        /// The dimensions and both flags are plain ints, not bools, so the native side receives
        /// exactly the integer the caller passes.
        /// </summary>
        private delegate void createExpressionValueArrayDelegate(IntPtr valuePtr, int rows, int cols, int expandable, int isSequence);

        private delegate IntPtr createExpressionValueDelegate();

        private delegate void destroyExpressionValueDelegate(IntPtr valuePtr);

        /// <summary>
        /// All three strings use StringMarshaler. error is an out parameter filled by native code
        /// in the same call that produces the returned string.
        /// </summary>
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string downloadUrlToFileDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string url, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string path, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] out string error);

        private delegate void fetchRowFromRowReaderDelegate(IntPtr rowReaderPtr, int row, IntPtr rowPtr);

        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string fixSourceFormulaDelegate(IntPtr bookPtr, [MarshalAs(UnmanagedType.LPWStr)] string sourceFormula, IntPtr sheetNameMap);

        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string getCellValueStringDelegate(IntPtr cellValuePtr);

        /// <summary>
        /// exportType is an enum, so it crosses the boundary as its underlying integer value.
        /// </summary>
        private delegate IntPtr getExportRegionsDelegate(IntPtr bookPtr, IntPtr sheetNames, ExportWorkbookType exportType);

        /// <summary>
        /// Mixes marshalers: url and the three string outputs use StringMarshaler, while method and
        /// postFormat go as LPWStr. postData and headers are raw pointers prepared by the caller.
        /// statusCode comes back as System.Net.HttpStatusCode through its integer value.
        /// </summary>
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string getHttpResponseDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string url, [MarshalAs(UnmanagedType.LPWStr)] string method, [MarshalAs(UnmanagedType.LPWStr)] string postFormat, IntPtr postData, IntPtr headers, int checkForServerCertRev, out HttpStatusCode statusCode, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] out string errorMsg, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] out string errorCode);

        /// <summary>
        /// Returned as LPWStr, so the same CoTaskMemFree rule described for convertFormulaToRC
        /// applies here and to getToolsParentPath.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        private delegate string getTempDataPathDelegate();

        [return: MarshalAs(UnmanagedType.LPWStr)]
        private delegate string getToolsParentPathDelegate();

        private delegate void loadChunkDelegate(IntPtr valuePtr, int index, out int unloadedIndex);

        /// <summary>
        /// Takes eleven arguments in a fixed order, and each must line up with the native
        /// function's parameters. The int flags and the five IntPtr values are forwarded without
        /// any managed interpretation.
        /// </summary>
        private delegate void processOptionsDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.LPWStr)] string path, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string sheet, int isFirstFile, int startRow, int startCol, IntPtr options, IntPtr firstLineVal, int hasHeaders, IntPtr sourceToResultIndicesVal, IntPtr multimapSourceIndicesVal);

        private delegate IntPtr reportStatusDelegate(IntPtr argsPtr, int statusCode);

        /// <summary>
        /// filePath uses StringMarshaler in both directions, while purpose is an enum sent as its
        /// integer value.
        /// </summary>
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string resolveFilePathDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string filePath, FileAccessPurpose purpose, int createDirectory);

        private delegate void setMaxChunksInMemoryDelegate(int limit);

        private delegate void setOutCellValueStringDelegate(IntPtr value, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string str);

        private delegate void setStatusMessageDelegate(IntPtr msgPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string msg);

        /// <summary>
        /// path goes as LPWStr; threadLocal is an int flag passed unchanged.
        /// </summary>
        private delegate void setTempDataPathDelegate([MarshalAs(UnmanagedType.LPWStr)] string path, int threadLocal);

        /// <summary>
        /// Static fields are shared process-wide, so every wrapper below sees whatever the latest
        /// Initialize call stored.
        /// </summary>
        private static getCellValueStringDelegate d_getCellValueString;

        private static fetchRowFromRowReaderDelegate d_fetchRowFromRowReader;

        private static setOutCellValueStringDelegate d_setOutCellValueString;

        private static downloadUrlToFileDelegate d_downloadUrlToFile;

        private static getHttpResponseDelegate d_getHttpResponse;

        private static createExpressionValueDelegate d_createExpressionValue;

        private static createExpressionValueArrayDelegate d_createExpressionValueArray;

        private static appendRowToExpressionValueDelegate d_appendRowToExpressionValue;

        private static loadChunkDelegate d_loadChunk;

        private static destroyExpressionValueDelegate d_destroyExpressionValue;

        private static convertFormulaToRCDelegate d_convertFormulaToRC;

        private static setTempDataPathDelegate d_setTempDataPath;

        private static getTempDataPathDelegate d_getTempDataPath;

        private static getToolsParentPathDelegate d_getToolsParentPath;

        private static resolveFilePathDelegate d_resolveFilePath;

        private static getExportRegionsDelegate d_getExportRegions;

        private static processOptionsDelegate d_processOptions;

        private static fixSourceFormulaDelegate d_fixSourceFormula;

        private static setMaxChunksInMemoryDelegate d_setMaxChunksInMemory;

        private static checkCancellationAndReportProgressDelegate d_checkCancellationAndReportProgress;

        private static reportStatusDelegate d_reportStatus;

        private static setStatusMessageDelegate d_setStatusMessage;

        /// <summary>
        /// DebuggerNonUserCode lets the debugger step over this wrapper. The same try/catch shape
        /// repeats unchanged in every method below.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        public static string _getCellValueString(IntPtr cellValuePtr)
        {
            try
            {
                return d_getCellValueString(cellValuePtr);
            }
            catch (SEHException)
            {
                // Only SEHException is translated. Any other exception type propagates unchanged,
                // and the original SEHException is not attached to the new exception.
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static void _fetchRowFromRowReader(IntPtr rowReaderPtr, int row, IntPtr rowPtr)
        {
            try
            {
                d_fetchRowFromRowReader(rowReaderPtr, row, rowPtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static void _setOutCellValueString(IntPtr value, string str)
        {
            try
            {
                d_setOutCellValueString(value, str);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static string _downloadUrlToFile(string url, string path, out string error)
        {
            try
            {
                return d_downloadUrlToFile(url, path, out error);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static string _getHttpResponse(string url, string method, string postFormat, IntPtr postData, IntPtr headers, int checkForServerCertRev, out HttpStatusCode statusCode, out string errorMsg, out string errorCode)
        {
            try
            {
                return d_getHttpResponse(url, method, postFormat, postData, headers, checkForServerCertRev, out statusCode, out errorMsg, out errorCode);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static IntPtr _createExpressionValue()
        {
            try
            {
                return d_createExpressionValue();
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static void _createExpressionValueArray(IntPtr valuePtr, int rows, int cols, int expandable, int isSequence)
        {
            try
            {
                d_createExpressionValueArray(valuePtr, rows, cols, expandable, isSequence);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static void _appendRowToExpressionValue(IntPtr valuePtr, out int reload)
        {
            try
            {
                d_appendRowToExpressionValue(valuePtr, out reload);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static void _loadChunk(IntPtr valuePtr, int index, out int unloadedIndex)
        {
            try
            {
                d_loadChunk(valuePtr, index, out unloadedIndex);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static void _destroyExpressionValue(IntPtr valuePtr)
        {
            try
            {
                d_destroyExpressionValue(valuePtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static string _convertFormulaToRC(string formula, int row, int col)
        {
            try
            {
                return d_convertFormulaToRC(formula, row, col);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static void _setTempDataPath(string path, int threadLocal)
        {
            try
            {
                d_setTempDataPath(path, threadLocal);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static string _getTempDataPath()
        {
            try
            {
                return d_getTempDataPath();
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static string _getToolsParentPath()
        {
            try
            {
                return d_getToolsParentPath();
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static string _resolveFilePath(IntPtr argsPtr, string filePath, FileAccessPurpose purpose, int createDirectory = 0)
        {
            try
            {
                return d_resolveFilePath(argsPtr, filePath, purpose, createDirectory);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static IntPtr _getExportRegions(IntPtr bookPtr, IntPtr sheetNames, ExportWorkbookType exportType)
        {
            try
            {
                return d_getExportRegions(bookPtr, sheetNames, exportType);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static void _processOptions(IntPtr argsPtr, string path, string sheet, int isFirstFile, int startRow, int startCol, IntPtr options, IntPtr firstLineVal, int hasHeaders, IntPtr sourceToResultIndicesVal, IntPtr multimapSourceIndicesVal)
        {
            try
            {
                d_processOptions(argsPtr, path, sheet, isFirstFile, startRow, startCol, options, firstLineVal, hasHeaders, sourceToResultIndicesVal, multimapSourceIndicesVal);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static string _fixSourceFormula(IntPtr bookPtr, string sourceFormula, IntPtr sheetNameMap)
        {
            try
            {
                return d_fixSourceFormula(bookPtr, sourceFormula, sheetNameMap);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static void _setMaxChunksInMemory(int limit)
        {
            try
            {
                d_setMaxChunksInMemory(limit);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static void _checkCancellationAndReportProgress(IntPtr argsPtr)
        {
            try
            {
                d_checkCancellationAndReportProgress(argsPtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static IntPtr _reportStatus(IntPtr argsPtr, int statusCode)
        {
            try
            {
                return d_reportStatus(argsPtr, statusCode);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static void _setStatusMessage(IntPtr msgPtr, string msg)
        {
            try
            {
                d_setStatusMessage(msgPtr, msg);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }
    }
}
