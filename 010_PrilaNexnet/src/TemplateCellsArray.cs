/*
 * Wraps a native template-cells array, held as an IntPtr, by calling function pointers supplied in
 * a CallbackInfo. Initialize must run before any instance method, because it turns each pointer
 * into a static delegate shared by all instances; before that, every wrapper call invokes a null
 * delegate. Load caches the native element count. getTemplateCellsElement fetches one element
 * pointer, then queries its print area, template area, sheet name, data array and merge flag to
 * build a managed TemplateCells. Each underscore method passes this.Ptr as the first argument
 * under the thiscall convention and turns an SEHException from native code into a NativeException.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using PrilaNexAppModel;
using PrilaNexAppModel.QwinFormula;
using PrilaNexAppModel.Templates;

namespace PrilaNex.net
{
    internal class TemplateCellsArray
    {
        /// <summary>
        /// Reads the count from native code once; count stays 0 until Load runs and is not
        /// refreshed later. Returning this lets Load be chained onto the constructor.
        /// </summary>
        public TemplateCellsArray Load()
        {
            this.count = _count();
            return this;
        }

        /// <summary>
        /// The index i goes to native code unchecked, since nothing here compares it with count.
        /// All five queries below reuse the one element pointer tp.
        /// </summary>
        public TemplateCells getTemplateCellsElement(int i)
        {
            IntPtr tp = this._getElement(i);

            Area printCellArea;
            this._printCellArea(tp, out printCellArea);

            Area templateCellArea;
            this._templateCellArea(tp, out templateCellArea);

            // The raw data-array pointer is handed to ExpressionValue unchanged.
            ExpressionValue ev = new ExpressionValue(this._dataArray(tp));
            string sheetName = this._templateSheetName(tp);
            // The native side returns an int, so any nonzero value, e.g. 1 or -1, counts as merged
            // and only 0 counts as not merged.
            bool isMergedCell = this._isMerged(tp) != 0;

            return new TemplateCells(printCellArea, templateCellArea, sheetName, ev, isMergedCell);
        }

        /// <summary>
        /// Holds the value cached by Load, and 0 before Load has run.
        /// </summary>
        public int count { private set; get; }

        /// <summary>
        /// Only stores the native handle; no native call happens until Load or an accessor runs.
        /// </summary>
        public TemplateCellsArray(IntPtr ptr)
        {
            this.Ptr = ptr;
        }

        public IntPtr Ptr { get; private set; }

        /// <summary>
        /// Each CallbackInfo field must hold a function pointer matching the delegate type it is
        /// cast to. Because the delegates are static, calling this again replaces them for every
        /// instance.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo)
        {

            d_printCellArea = (printCellAreaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplateCellsArray_printCellArea, typeof(printCellAreaDelegate));

            d_templateCellArea = (templateCellAreaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplateCellsArray_templateCellArea, typeof(templateCellAreaDelegate));

            d_templateSheetName = (templateSheetNameDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplateCellsArray_templateSheetName, typeof(templateSheetNameDelegate));

            d_dataArray = (dataArrayDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplateCellsArray_dataArray, typeof(dataArrayDelegate));

            d_isMerged = (isMergedDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplateCellsArray_isMerged, typeof(isMergedDelegate));

            d_get = (getDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplateCellsArray_get, typeof(getDelegate));

            d_getElement = (getElementDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplateCellsArray_getElement, typeof(getElementDelegate));

            d_count = (countDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplateCellsArray_count, typeof(countDelegate));

            d_destroy = (destroyDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.TemplateCellsArray_destroy, typeof(destroyDelegate));
        }

        /// <summary>
        /// Under ThisCall, instance is passed as the native this pointer and templPtr identifies
        /// the element; the Area is filled through the out parameter.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void printCellAreaDelegate(IntPtr instance, IntPtr templPtr, out Area area);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void templateCellAreaDelegate(IntPtr instance, IntPtr templPtr, out Area area);

        /// <summary>
        /// The returned native string is converted to a managed string by the custom marshaler
        /// named here.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string templateSheetNameDelegate(IntPtr instance, IntPtr templPtr);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate IntPtr dataArrayDelegate(IntPtr instance, IntPtr templPtr);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int isMergedDelegate(IntPtr instance, IntPtr templPtr);

        /// <summary>
        /// The managed array is passed as a pointer to its first element, so its length is not sent
        /// to native code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void getDelegate(IntPtr instance, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] templPtrArray);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate IntPtr getElementDelegate(IntPtr instance, int i);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int countDelegate(IntPtr instance);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void destroyDelegate(IntPtr instance);

        /// <summary>
        /// Set by Initialize and shared by every instance; each wrapper below dereferences one of
        /// them.
        /// </summary>
        private static printCellAreaDelegate d_printCellArea;
        private static templateCellAreaDelegate d_templateCellArea;
        private static templateSheetNameDelegate d_templateSheetName;
        private static dataArrayDelegate d_dataArray;
        private static isMergedDelegate d_isMerged;
        private static getDelegate d_get;
        private static getElementDelegate d_getElement;
        private static countDelegate d_count;
        private static destroyDelegate d_destroy;

        /// <summary>
        /// DebuggerNonUserCode lets the debugger step over these thin forwarding wrappers.
        /// </summary>
        [DebuggerNonUserCode]
        public void _printCellArea(IntPtr templPtr, out Area area)
        {
            try
            {
                d_printCellArea(this.Ptr, templPtr, out area);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public void _templateCellArea(IntPtr templPtr, out Area area)
        {
            try
            {
                d_templateCellArea(this.Ptr, templPtr, out area);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public string _templateSheetName(IntPtr templPtr)
        {
            try
            {
                return d_templateSheetName(this.Ptr, templPtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public IntPtr _dataArray(IntPtr templPtr)
        {
            try
            {
                return d_dataArray(this.Ptr, templPtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public int _isMerged(IntPtr templPtr)
        {
            try
            {
                return d_isMerged(this.Ptr, templPtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public void _get(IntPtr[] templPtrArray)
        {
            try
            {
                d_get(this.Ptr, templPtrArray);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public IntPtr _getElement(int i)
        {
            try
            {
                return d_getElement(this.Ptr, i);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public int _count()
        {
            try
            {
                return d_count(this.Ptr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Ptr is left unchanged after this call, so any later call on this wrapper still passes
        /// the same handle.
        /// </summary>
        [DebuggerNonUserCode]
        public void _destroy()
        {
            try
            {
                d_destroy(this.Ptr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }
    }
}
