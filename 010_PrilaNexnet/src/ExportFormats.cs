/*
 * Wraps a native collection of export-format records and turns it into a managed list of typed
 * format objects. Initialize binds static delegates to native function pointers; after that, each
 * ExportFormats instance keeps the native collection handle in Ptr and passes it as the first
 * argument of every callback. Load asks native code for the record count and fills an array with
 * one pointer per record. It then reads each record's kind and fields through the typed wrappers,
 * calls the native destroy callback, and marks itself loaded so that later calls return the cached
 * list. Each wrapper turns an SEHException raised in native code into a NativeException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace PrilaNex.net
{
    /// <summary>
    /// Managed view over one native export-format collection; the static delegates are shared by
    /// all instances, while Ptr differs per instance.
    /// </summary>
    internal class ExportFormats
    {
        /// <summary>
        /// Builds Value on the first call and returns the same instance, so calls can be chained,
        /// e.g. new ExportFormats(ptr).Load().Value.
        /// </summary>
        public ExportFormats Load()
        {
            // Second and later calls skip every native call, including the destroy callback, which
            // has already run once.
            if (loaded)
            {
                return this;
            }

            // Value stays null until the first Load reaches this line.
            this.Value = new List<ExportFormat>();

            // The native count sizes the pointer array. With a count of 0 the array is empty, _get
            // is skipped, the loop does nothing and Value ends up as an empty list, yet _destroy
            // still runs.
            int count = _count();
            IntPtr[] ptrArray = new IntPtr[count];

            if (count > 0)
            {
                // Native code writes one record pointer per slot into ptrArray; the array holds
                // exactly count entries because both come from the same count.
                _get(ptrArray);
            }

            foreach (IntPtr ptr in ptrArray)
            {
                // The record's kind decides which loader reads it, and a kind matched by no case
                // is skipped without adding anything. Each loader appends exactly one object, so
                // Value keeps the native order of the handled records.
                switch (_exportFormatType(ptr))
                {
                    case ExportFormatType.TABLE:
                        LoadTableFormat(ptr);
                        break;

                    case ExportFormatType.BORDER:
                        LoadBorderFormat(ptr);
                        break;

                    case ExportFormatType.AREA:
                        LoadAreaFormat(ptr);
                        break;

                    case ExportFormatType.MERGE:
                        LoadMergeFormat(ptr);
                        break;
                }
            }

            // Called after the loop and before loaded is set; moving it earlier would leave the
            // loaders reading records of a destroyed collection.
            _destroy();

            // Set only after _destroy returns, so a NativeException raised anywhere above leaves
            // the flag false.
            loaded = true;

            return this;
        }

        /// <summary>
        /// Reads a table record: target sheet and area, style name, and six on/off flags. Each flag
        /// comes back from native code as an int where any nonzero value means true, e.g. 1 or 2
        /// give true and 0 gives false.
        /// </summary>
        private void LoadTableFormat(IntPtr ptr)
        {
            Area targetArea;
            // The native callback fills the area through the out parameter rather than returning
            // it.
            _targetArea(ptr, out targetArea);

            // ShowFilter is fixed at false and is not read from the record; the other flags follow
            // the native values.
            TableFormat tableFormat = new TableFormat
            {
                TargetSheetName = _targetSheetName(ptr),
                TargetArea = targetArea,
                TableStyle = _tableStyle(ptr),
                ShowBandedRows = (_bandedRowsValue(ptr) != 0),
                ShowBandedColumns = (_bandedColsValue(ptr) != 0),
                ShowFilter = false,
                ShowFirstColumn = _firstColValue(ptr) != 0,
                ShowHeader = _headerValue(ptr) != 0,
                ShowLastColumn = (_lastColValue(ptr) != 0),
                ShowTotal = (_totalRowValue(ptr) != 0)
            };

            this.Value.Add(tableFormat);
        }

        /// <summary>
        /// Reads an area record into a CellsFormat: target and source sheet names and areas, plus a
        /// condition that arrives as a raw native pointer and is passed unchanged to the
        /// ExpressionValue constructor.
        /// </summary>
        private void LoadAreaFormat(IntPtr ptr)
        {
            Area targetArea;
            _targetArea(ptr, out targetArea);
            Area sourceArea;
            _sourceArea(ptr, out sourceArea);

            CellsFormat cellsFormat = new CellsFormat
            {
                TargetSheetName = _targetSheetName(ptr),
                TargetArea = targetArea,
                SourceSheetName = _sourceSheetName(ptr),
                SourceArea = sourceArea,
                ConditionValue = new ExpressionValue(_conditionValue(ptr))
            };

            this.Value.Add(cellsFormat);
        }

        /// <summary>
        /// Border records carry the same target and source sheet and area fields as area records
        /// but no condition, so only those four values are read.
        /// </summary>
        private void LoadBorderFormat(IntPtr ptr)
        {
            Area targetArea;
            _targetArea(ptr, out targetArea);
            Area sourceArea;
            _sourceArea(ptr, out sourceArea);

            BordersFormat bordersFormat = new BordersFormat
            {
                TargetSheetName = _targetSheetName(ptr),
                TargetArea = targetArea,
                SourceSheetName = _sourceSheetName(ptr),
                SourceArea = sourceArea
            };

            this.Value.Add(bordersFormat);
        }

        /// <summary>
        /// Merge records have a target but no source; the rows-to-merge and cols-to-merge values
        /// come as native pointers that are each wrapped in an ExpressionValue.
        /// </summary>
        private void LoadMergeFormat(IntPtr ptr)
        {
            Area targetArea;
            _targetArea(ptr, out targetArea);

            MergeFormat mergeFormat = new MergeFormat
            {
                TargetSheetName = _targetSheetName(ptr),
                TargetArea = targetArea,
                RowsToMerge = new ExpressionValue(_rowsToMerge(ptr)),
                ColsToMerge = new ExpressionValue(_colsToMerge(ptr))
            };

            this.Value.Add(mergeFormat);
        }

        /// <summary>
        /// Results of Load in native record order, holding TableFormat, CellsFormat, BordersFormat
        /// and MergeFormat objects; null before the first Load.
        /// </summary>
        public List<ExportFormat> Value { get; private set; }

        /// <summary>
        /// Stores the native collection handle; nothing is read from native code until Load is
        /// called.
        /// </summary>
        public ExportFormats(IntPtr ptr)
        {
            this.Ptr = ptr;
        }

        public IntPtr Ptr { get; private set; }

        #region Callbacks

        /// <summary>
        /// Guards Load so the native collection is read and destroyed only once per instance.
        /// </summary>
        private bool loaded = false;

        /// <summary>
        /// Every delegate uses ThisCall, so the first argument, the handle from Ptr, goes where
        /// native code expects the object pointer. String results are converted by the
        /// StringMarshaler custom marshaler named in the attribute.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string sourceSheetNameDelegate(IntPtr instance, IntPtr formatPtr);
        /// <summary>
        /// Static field: one set of bound delegates serves every ExportFormats instance, and each
        /// stays null until Initialize runs.
        /// </summary>
        private static sourceSheetNameDelegate d_sourceSheetName;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string targetSheetNameDelegate(IntPtr instance, IntPtr formatPtr);
        private static targetSheetNameDelegate d_targetSheetName;

        /// <summary>
        /// Area results come back through an out parameter that native code fills, not as a return
        /// value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void sourceAreaDelegate(IntPtr instance, IntPtr formatPtr, out Area area);
        private static sourceAreaDelegate d_sourceArea;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void targetAreaDelegate(IntPtr instance, IntPtr formatPtr, out Area area);
        private static targetAreaDelegate d_targetArea;

        /// <summary>
        /// Returns a raw pointer rather than a marshaled value; LoadAreaFormat wraps it in an
        /// ExpressionValue.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate IntPtr conditionValueDelegate(IntPtr instance, IntPtr formatPtr);
        private static conditionValueDelegate d_conditionValue;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string tableStyleDelegate(IntPtr instance, IntPtr formatPtr);
        private static tableStyleDelegate d_tableStyle;

        /// <summary>
        /// Flag callbacks return int; the loaders treat any nonzero result as true.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int headerValueDelegate(IntPtr instance, IntPtr formatPtr);
        private static headerValueDelegate d_headerValue;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int totalRowValueDelegate(IntPtr instance, IntPtr formatPtr);
        private static totalRowValueDelegate d_totalRowValue;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int firstColValueDelegate(IntPtr instance, IntPtr formatPtr);
        private static firstColValueDelegate d_firstColValue;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int lastColValueDelegate(IntPtr instance, IntPtr formatPtr);
        private static lastColValueDelegate d_lastColValue;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int bandedRowsValueDelegate(IntPtr instance, IntPtr formatPtr);
        private static bandedRowsValueDelegate d_bandedRowsValue;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int bandedColsValueDelegate(IntPtr instance, IntPtr formatPtr);
        private static bandedColsValueDelegate d_bandedColsValue;

        /// <summary>
        /// The return value is marshaled straight into the ExportFormatType enum, so its numeric
        /// values have to match what native code returns for the switch in Load to pick the right
        /// loader.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate ExportFormatType exportFormatTypeDelegate(IntPtr instance, IntPtr formatPtr);
        private static exportFormatTypeDelegate d_exportFormatType;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate IntPtr rowsToMergeDelegate(IntPtr instance, IntPtr formatPtr);
        private static rowsToMergeDelegate d_rowsToMerge;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate IntPtr colsToMergeDelegate(IntPtr instance, IntPtr formatPtr);
        private static colsToMergeDelegate d_colsToMerge;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int countDelegate(IntPtr instance);
        private static countDelegate d_count;

        /// <summary>
        /// LPArray passes the managed IntPtr array as a pointer to its first element; Load relies
        /// on the pointers native code writes there being visible in the array afterwards.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void getDelegate(IntPtr instance, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] ptrArray);
        private static getDelegate d_get;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void destroyDelegate(IntPtr instance);
        private static destroyDelegate d_destroy;


        /// <summary>
        /// Must run before any instance method: every wrapper calls one of these static delegates,
        /// and an unbound one is null, so calling it throws NullReferenceException. Each
        /// CallbackInfo field is turned into a delegate of the matching signature. Calling this
        /// again with new pointers rebinds all instances at once.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo)
        {
            d_sourceSheetName = (sourceSheetNameDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportFormats_sourceSheetName, typeof(sourceSheetNameDelegate));
            d_targetSheetName = (targetSheetNameDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportFormats_targetSheetName, typeof(targetSheetNameDelegate));
            d_sourceArea = (sourceAreaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportFormats_sourceArea, typeof(sourceAreaDelegate));
            d_targetArea = (targetAreaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportFormats_targetArea, typeof(targetAreaDelegate));
            d_conditionValue = (conditionValueDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportFormats_conditionValue, typeof(conditionValueDelegate));
            d_tableStyle = (tableStyleDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportFormats_tableStyle, typeof(tableStyleDelegate));
            d_headerValue = (headerValueDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportFormats_headerValue, typeof(headerValueDelegate));
            d_totalRowValue = (totalRowValueDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportFormats_totalRowValue, typeof(totalRowValueDelegate));
            d_firstColValue = (firstColValueDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportFormats_firstColValue, typeof(firstColValueDelegate));
            d_lastColValue = (lastColValueDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportFormats_lastColValue, typeof(lastColValueDelegate));
            d_bandedRowsValue = (bandedRowsValueDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportFormats_bandedRowsValue, typeof(bandedRowsValueDelegate));
            d_bandedColsValue = (bandedColsValueDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportFormats_bandedColsValue, typeof(bandedColsValueDelegate));
            d_exportFormatType = (exportFormatTypeDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportFormats_exportFormatType, typeof(exportFormatTypeDelegate));
            d_rowsToMerge = (rowsToMergeDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportFormats_rowsToMerge, typeof(rowsToMergeDelegate));
            d_colsToMerge = (colsToMergeDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportFormats_colsToMerge, typeof(colsToMergeDelegate));
            d_count = (countDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportFormats_count, typeof(countDelegate));
            d_get = (getDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportFormats_get, typeof(getDelegate));
            d_destroy = (destroyDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportFormats_destroy, typeof(destroyDelegate));
        }

        /// <summary>
        /// Every wrapper follows the same pattern: it calls the bound delegate with Ptr and the
        /// record pointer, and rethrows a native SEHException as NativeException.
        /// DebuggerNonUserCode lets the debugger step over these thin wrappers.
        /// </summary>
        [DebuggerNonUserCode]
        public string _sourceSheetName(IntPtr formatPtr)
        {
            try { return d_sourceSheetName(Ptr, formatPtr); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public string _targetSheetName(IntPtr formatPtr)
        {
            try { return d_targetSheetName(Ptr, formatPtr); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public void _sourceArea(IntPtr formatPtr, out Area area)
        {
            try { d_sourceArea(Ptr, formatPtr, out area); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public void _targetArea(IntPtr formatPtr, out Area area)
        {
            try { d_targetArea(Ptr, formatPtr, out area); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public IntPtr _conditionValue(IntPtr formatPtr)
        {
            try { return d_conditionValue(Ptr, formatPtr); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public string _tableStyle(IntPtr formatPtr)
        {
            try { return d_tableStyle(Ptr, formatPtr); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public int _headerValue(IntPtr formatPtr)
        {
            try { return d_headerValue(Ptr, formatPtr); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public int _totalRowValue(IntPtr formatPtr)
        {
            try { return d_totalRowValue(Ptr, formatPtr); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public int _firstColValue(IntPtr formatPtr)
        {
            try { return d_firstColValue(Ptr, formatPtr); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public int _lastColValue(IntPtr formatPtr)
        {
            try { return d_lastColValue(Ptr, formatPtr); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public int _bandedRowsValue(IntPtr formatPtr)
        {
            try { return d_bandedRowsValue(Ptr, formatPtr); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public int _bandedColsValue(IntPtr formatPtr)
        {
            try { return d_bandedColsValue(Ptr, formatPtr); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public ExportFormatType _exportFormatType(IntPtr formatPtr)
        {
            try { return d_exportFormatType(Ptr, formatPtr); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public IntPtr _rowsToMerge(IntPtr formatPtr)
        {
            try { return d_rowsToMerge(Ptr, formatPtr); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public IntPtr _colsToMerge(IntPtr formatPtr)
        {
            try { return d_colsToMerge(Ptr, formatPtr); }
            catch (SEHException) { throw new NativeException(); }
        }

        /// <summary>
        /// Number of records in the native collection; Load uses it to size the array given to
        /// _get.
        /// </summary>
        [DebuggerNonUserCode]
        public int _count()
        {
            try { return d_count(Ptr); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public void _get(IntPtr[] ptrArray)
        {
            try { d_get(Ptr, ptrArray); }
            catch (SEHException) { throw new NativeException(); }
        }

        /// <summary>
        /// Calls the native destroy callback on Ptr; Load calls it once, after all records are
        /// read.
        /// </summary>
        [DebuggerNonUserCode]
        public void _destroy()
        {
            try { d_destroy(Ptr); }
            catch (SEHException) { throw new NativeException(); }
        }
        #endregion
    }
}
