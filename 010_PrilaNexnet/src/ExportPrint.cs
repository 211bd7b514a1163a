/*
 * Reads print-template records from a native array one index at a time and packs each into a
 * TemplatePrint. TemplatePrintArray.Initialize binds static delegates to native function pointers;
 * each instance keeps the native array handle in Ptr and passes it first to every callback. Load
 * only caches the element count. getTemplatePrintElement then fetches the element pointer for an
 * index and queries its three areas, two sheet names and two conditions. TemplatePrint and
 * TemplateCells are plain holders whose constructors copy their arguments into settable
 * properties. Native SEHExceptions surface as NativeException.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;


namespace PrilaNex.net
{
    /// <summary>
    /// Result of one template record: print, template and format areas, the template and format
    /// sheet names, and the print and template conditions, all settable after construction.
    /// </summary>
    internal class TemplatePrint
    {
        /// <summary>
        /// Parameters map one-to-one onto the properties in order; print goes to printArea, templ
        /// to templateArea and format to formatArea.
        /// </summary>
        public TemplatePrint(Area print, Area templ, Area format, string templSheet,  string formatSheet,
            ExpressionValue printCondition, ExpressionValue templateCondition)
        {
            printArea = print;
            templateArea = templ;
            formatArea = format;
            templateSheetName = templSheet;
            formatAreaSheetName = formatSheet;
            printConditions = printCondition;
            templateConditions = templateCondition;
        }

        public Area printArea { get; set; }
        public Area templateArea { get; set; }
        public Area formatArea { get; set; }
        public string templateSheetName { get; set; }
        public string formatAreaSheetName { get; set; }
        public ExpressionValue printConditions { get; set; }
        public ExpressionValue templateConditions { get; set; }
    }

    /// <summary>
    /// Holds cells to print: the print and template areas, the template sheet name, an
    /// ExpressionValue for the data, and a merged flag.
    /// </summary>
    internal class TemplateCells
    {
        public TemplateCells(Area print, Area templ, string templSheet,
            ExpressionValue data, bool merged)
        {
            printCells = print;
            templateCells = templ;
            templateCellsSheetName = templSheet;
            dataArray = data;
            isMerged = merged;
        }

        public Area printCells { get; set; }
        public Area templateCells { get; set; }
        public string templateCellsSheetName { get; set; }
        public ExpressionValue dataArray { get; set; }
        public bool isMerged { get; set; }
    }

    /// <summary>
    /// Unlike ExportFormats, this class caches no records: each getTemplatePrintElement call goes
    /// back to native code and builds a new TemplatePrint.
    /// </summary>
    internal class TemplatePrintArray
    {
        /// <summary>
        /// Only refreshes count from native code; there is no loaded flag, so calling it again
        /// re-queries. Returns this for chaining.
        /// </summary>
        public TemplatePrintArray Load()
        {
            this.count = _count();

            return this;
        }

        
        /// <summary>
        /// Turns index i into a native element pointer, then reads every field of that element
        /// through the wrappers below; i is forwarded unchanged to the getElement callback. If any
        /// callback fails, a NativeException propagates and no TemplatePrint is returned.
        /// </summary>
        public TemplatePrint getTemplatePrintElement(int i)
        {
            IntPtr ptr = _getElement(i);
            Area printArea;
            Area templArea;
            Area printFormatArea;
            string templSheet;
            string formatSheet;
            ExpressionValue printCondition;
            ExpressionValue templateCondition;

            // The three areas are filled through out parameters by native code.
            _printArea(ptr, out printArea);
            _templateArea(ptr, out templArea);
            _printFormatArea(ptr, out printFormatArea);
            templSheet = _templateSheetName(ptr);
            formatSheet = _formatSheetName(ptr);
            // Both conditions come back as raw native pointers and are passed unchanged to
            // ExpressionValue constructors.
            printCondition = new ExpressionValue(_getPrintCondition(ptr)); 
            templateCondition = new ExpressionValue(_getTemplateCondition(ptr));


            return new TemplatePrint(printArea, templArea, printFormatArea, templSheet, formatSheet, printCondition, templateCondition);
        }

        
        /// <summary>
        /// Element count cached by Load; stays 0 until Load runs.
        /// </summary>
        public int count { get; private set; }


        /// <summary>
        /// Stores the native array handle; no native call happens until Load or
        /// getTemplatePrintElement.
        /// </summary>
        public TemplatePrintArray(IntPtr ptr)
        {
            this.Ptr = ptr;
        }

        public IntPtr Ptr { get; private set; }

        #region Callbacks


        /// <summary>
        /// All delegates use ThisCall with the handle from Ptr as first argument, and string
        /// results go through the StringMarshaler custom marshaler.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void printAreaDelegate(IntPtr instance, IntPtr templPtr, out Area area);
        /// <summary>
        /// Static field: shared by all instances and null until Initialize binds it.
        /// </summary>
        private static printAreaDelegate d_printArea;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void templateAreaDelegate(IntPtr instance, IntPtr templPtr, out Area area);
        private static templateAreaDelegate d_templateArea;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void printFormatAreaDelegate(IntPtr instance, IntPtr templPtr, out Area area);
        private static printFormatAreaDelegate d_printFormatArea;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string templateSheetNameDelegate(IntPtr instance, IntPtr templPtr);
        private static templateSheetNameDelegate d_templateSheetName;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate IntPtr getPrintConditionDelegate(IntPtr instance, IntPtr templPtr);
        private static getPrintConditionDelegate d_getPrintCondition;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate IntPtr getTemplateConditionDelegate(IntPtr instance, IntPtr templPtr);
        private static getTemplateConditionDelegate d_getTemplateCondition;

        /// <summary>
        /// LPArray passes the managed array as a pointer to its first element for native code to
        /// fill.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void getDelegate(IntPtr instance, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] templPtrArray);
        private static getDelegate d_get;

        /// <summary>
        /// Takes a plain int index and returns a pointer to that element, which the other
        /// per-element callbacks accept as templPtr.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate IntPtr getElementDelegate(IntPtr instance,int i);
        private static getElementDelegate d_getElement;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string formatSheetNameDelegate(IntPtr instance, IntPtr templPtr);
        private static formatSheetNameDelegate d_formatSheetName;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int countDelegate(IntPtr instance);
        private static countDelegate d_count;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void destroyDelegate(IntPtr instance);
        private static destroyDelegate d_destroy;

        /// <summary>
        /// Must run before any instance method, since every wrapper invokes one of these static
        /// delegates and an unbound delegate is null. Each TemplatePrintArray_ field of
        /// CallbackInfo becomes a delegate of the matching signature.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo)
        {
            d_printArea = (printAreaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_printArea, typeof(printAreaDelegate));
            d_templateArea = (templateAreaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_templateArea, typeof(templateAreaDelegate));
            d_printFormatArea = (printFormatAreaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_printFormatArea, typeof(printFormatAreaDelegate));
            d_templateSheetName = (templateSheetNameDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_templateSheetName, typeof(templateSheetNameDelegate));
            d_getPrintCondition = (getPrintConditionDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_getPrintCondition, typeof(getPrintConditionDelegate));
            d_getTemplateCondition = (getTemplateConditionDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_getTemplateCondition, typeof(getTemplateConditionDelegate));
            d_get = (getDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_get, typeof(getDelegate));
            d_getElement = (getElementDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_getElement, typeof(getElementDelegate));
            d_formatSheetName = (formatSheetNameDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_formatSheetName, typeof(formatSheetNameDelegate));
            d_count = (countDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_count, typeof(countDelegate));
            d_destroy = (destroyDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplatePrintArray_destroy, typeof(destroyDelegate));
        }

        /// <summary>
        /// Each wrapper calls its delegate with Ptr and rethrows a native SEHException as
        /// NativeException; DebuggerNonUserCode lets the debugger step over it.
        /// </summary>
        [DebuggerNonUserCode]
        public void _printArea(IntPtr templPtr, out Area area)
        {
            try { d_printArea(Ptr, templPtr, out area); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public void _templateArea(IntPtr templPtr, out Area area)
        {
            try { d_templateArea(Ptr, templPtr, out area); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public void _printFormatArea(IntPtr templPtr, out Area area)
        {
            try { d_printFormatArea(Ptr, templPtr, out area); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public string _templateSheetName(IntPtr templPtr)
        {
            try { return d_templateSheetName(Ptr, templPtr); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public IntPtr _getPrintCondition(IntPtr templPtr)
        {
            try
            {
                return d_getPrintCondition(Ptr, templPtr);

            }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public IntPtr _getTemplateCondition(IntPtr templPtr)
        {
            try { return d_getTemplateCondition(Ptr, templPtr); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public void _get(IntPtr[] templPtrArray)
        {
            try { d_get(Ptr, templPtrArray); }
            catch (SEHException) { throw new NativeException(); }
        }

        /// <summary>
        /// The index-to-pointer step that getTemplatePrintElement runs before any field is read.
        /// </summary>
        [DebuggerNonUserCode]
        public IntPtr _getElement(int i)
        {
            try { return d_getElement(Ptr, i); }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public string _formatSheetName(IntPtr templPtr)
        {
            try { return d_formatSheetName(Ptr, templPtr); }
            catch (SEHException) { throw new NativeException(); }
        }

        /// <summary>
        /// Used by Load to set count.
        /// </summary>
        [DebuggerNonUserCode]
        public int _count()
        {
            try { return d_count(Ptr);  }
            catch (SEHException) { throw new NativeException(); }
        }

        [DebuggerNonUserCode]
        public void _destroy()
        {
            try { d_destroy(Ptr); }
            catch (SEHException) { throw new NativeException(); }
        }
        #endregion
    }
}
