/*
 * Wraps a native formula object, reached through a raw pointer, and copies its pieces of formula
 * text, its precedent ranges and its output vector into managed lists. Initialize binds one shared
 * set of static delegates from the function pointers in a CallbackInfo, and it must run before any
 * instance method, because each wrapper invokes its delegate with Ptr as the hidden this argument.
 * Load reads each collection with a count-then-fill pattern: it gets a count, allocates a managed
 * array of that size, lets native code fill it, then queries each returned element pointer for its
 * fields. Every wrapper turns an SEHException from native code into a NativeException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PrilaNex.net
{
    class FormulaSubTexts
    {
        /// <summary>
        /// These twelve static delegates are shared by every instance and are null until Initialize
        /// assigns them, so calling any wrapper earlier throws a NullReferenceException.
        /// </summary>
        static subTextsCountDelegate d_subTextsCount;
        static getFormulaSubTextsDelegate d_getFormulaSubTexts;
        static getSubTextDelegate d_getSubText;
        static getColorIndexDelegate d_getColorIndex;
        static rangesCountDelegate d_rangesCount;
        static getPrecedentRangesDelegate d_getPrecedentRanges;
        static getSheetNameDelegate d_getSheetName;
        static getAreaDelegate d_getArea;
        static getRangeColorIndexDelegate d_getRangeColorIndex;
        static getOutputVecCountDelegate d_getOutputVecCount;
        static getOutputVecDelegate d_getOutputVec;
        static destroyDelegate d_destroy;

        /// <summary>
        /// Rebuilds all three lists on each call and replaces any earlier ones, so a second Load
        /// reflects the native object's current state. The lists are built in a fixed order:
        /// sub-texts, then precedent ranges, then outputs.
        /// </summary>
        public void Load()
        {
            int subTextCount = _subTextsCount();
            IntPtr[] subTextPtrArray = new IntPtr[subTextCount];

            // When the count is zero the fill call is skipped. The loop below then runs zero
            // times, so SubTexts ends up empty rather than null.
            if (subTextCount > 0)
            {
                _getFormulaSubTexts(subTextPtrArray);
            }
            
            SubTexts = new List<SubText>();
            for (int i = 0; i < subTextCount; i++)
            {
                // Each element pointer goes back to native code together with Ptr. A count of 3
                // yields three SubText entries in the order the native fill wrote them.
                String subFormula = _getSubText(subTextPtrArray[i]);
                int colorIndex = _getColorIndex(subTextPtrArray[i]);
                SubTexts.Add(new SubText(subFormula, colorIndex));
            }

            // The precedent ranges use the same count, allocate and fill sequence as the
            // sub-texts, with separate native entry points.
            int rangesCount = _rangesCount();
            IntPtr[] precedentRangePtrArray = new IntPtr[rangesCount];

            if (rangesCount > 0)
            {
                _getPrecedentRanges(precedentRangePtrArray);
            }
            
            PrecedentRanges = new List<PrecedentRange>();
            for (int i = 0; i < rangesCount; i++)
            {
                String sheetName = _getSheetName(precedentRangePtrArray[i]);
                Area area;
                // The native side writes the Area through the out parameter; PrecedentRange then
                // copies the fields into a new Area of its own.
                _getArea(precedentRangePtrArray[i], out area);
                int colorIndex = _getRangeColorIndex(precedentRangePtrArray[i]);
                PrecedentRanges.Add(new PrecedentRange(sheetName, area, colorIndex));
            }

            // The output vector holds plain ints copied in a single fill, with no per-element
            // native calls. A count of zero leaves OutputRanges as an empty list.
            int outputRangeCount = _getOutputVecCount();
            int[] outputVec = new int[outputRangeCount];
            if (outputRangeCount > 0)
            {
                _getOutputVec(outputVec);
            }
            // The List constructor copies the array's values, so OutputRanges does not alias
            // outputVec.
            OutputRanges = new List<int>(outputVec);
        }

        public List<SubText> SubTexts { get; set; }
        public List<PrecedentRange> PrecedentRanges { get; set; }
        public List<int> OutputRanges { get; set; }

        /// <summary>
        /// Only stores the pointer and makes no native call, so SubTexts, PrecedentRanges and
        /// OutputRanges stay null until Load runs.
        /// </summary>
        public FormulaSubTexts(IntPtr ptr)
        {
            this.Ptr = ptr;
        }

        public IntPtr Ptr { get; private set; }

        /// <summary>
        /// Converts each function pointer into its typed delegate. Calling Initialize again rebinds
        /// all twelve delegates for every existing instance at once.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo)
        {
            d_subTextsCount = (subTextsCountDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaSubTexts_subTextsCount, typeof(subTextsCountDelegate));
            d_getFormulaSubTexts = (getFormulaSubTextsDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaSubTexts_getFormulaSubTexts, typeof(getFormulaSubTextsDelegate));
            d_getSubText = (getSubTextDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaSubTexts_getSubText, typeof(getSubTextDelegate));
            d_getColorIndex = (getColorIndexDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaSubTexts_getColorIndex, typeof(getColorIndexDelegate));
            d_rangesCount = (rangesCountDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaSubTexts_rangesCount, typeof(rangesCountDelegate));
            d_getPrecedentRanges = (getPrecedentRangesDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaSubTexts_getPrecedentRanges, typeof(getPrecedentRangesDelegate));
            d_getSheetName = (getSheetNameDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaSubTexts_getSheetName, typeof(getSheetNameDelegate));
            d_getArea = (getAreaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaSubTexts_getArea, typeof(getAreaDelegate));
            d_getRangeColorIndex = (getRangeColorIndexDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaSubTexts_getRangeColorIndex, typeof(getRangeColorIndexDelegate));
            d_getOutputVecCount = (getOutputVecCountDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaSubTexts_getOutputVecCount, typeof(getOutputVecCountDelegate));
            d_getOutputVec = (getOutputVecDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaSubTexts_getOutputVec, typeof(getOutputVecDelegate));
            d_destroy = (destroyDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaSubTexts_destroy, typeof(destroyDelegate));
        }

        /// <summary>
        /// ThisCall passes the first argument as the C++ this pointer. Every delegate here takes
        /// the native instance first, and the element-level calls add an element pointer after it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int subTextsCountDelegate(IntPtr instance);

        /// <summary>
        /// DebuggerNonUserCode makes the debugger step over these wrappers. Each wrapper creates
        /// its NativeException with no arguments, so the SEHException is not attached to it.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        public int _subTextsCount()
        {
            try
            {
                return d_subTextsCount(Ptr);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                            throw new NativeException();
            }
        }

        /// <summary>
        /// LPArray passes a pointer to the array's first element, and native code writes the
        /// element pointers into it. No length is passed, so the array must be sized from
        /// _subTextsCount just before this call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void getFormulaSubTextsDelegate(IntPtr instance, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] subTextPtrArray);

        [System.Diagnostics.DebuggerNonUserCode]
        public void _getFormulaSubTexts(IntPtr[] subTextPtrArray)
        {
            try
            {
                d_getFormulaSubTexts(Ptr, subTextPtrArray);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                            throw new NativeException();
            }
        }

        /// <summary>
        /// With LPWStr as the return marshaling, the interop layer copies the returned UTF-16 text
        /// into a managed string and frees the native buffer with CoTaskMemFree.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        private delegate string getSubTextDelegate(IntPtr instance, IntPtr subTextPtr);

        [System.Diagnostics.DebuggerNonUserCode]
        public string _getSubText(IntPtr subTextPtr)
        {
            try
            {
                return d_getSubText(Ptr, subTextPtr);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                            throw new NativeException();
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int getColorIndexDelegate(IntPtr instance, IntPtr subTextPtr);

        [System.Diagnostics.DebuggerNonUserCode]
        public int _getColorIndex(IntPtr subTextPtr)
        {
            try
            {
                return d_getColorIndex(Ptr, subTextPtr);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                            throw new NativeException();
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int rangesCountDelegate(IntPtr instance);

        [System.Diagnostics.DebuggerNonUserCode]
        public int _rangesCount()
        {
            try
            {
                return d_rangesCount(Ptr);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                            throw new NativeException();
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void getPrecedentRangesDelegate(IntPtr instance, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] precedentRangePtrArray);

        [System.Diagnostics.DebuggerNonUserCode]
        public void _getPrecedentRanges(IntPtr[] precedentRangePtrArray)
        {
            try
            {
                d_getPrecedentRanges(Ptr, precedentRangePtrArray);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                            throw new NativeException();
            }
        }

        /// <summary>
        /// The sheet name is converted by the StringMarshaler custom marshaler named here rather
        /// than by LPWStr, so that type decides both the conversion and who frees the buffer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string getSheetNameDelegate(IntPtr instance, IntPtr precedentRangePtr);

        [System.Diagnostics.DebuggerNonUserCode]
        public string _getSheetName(IntPtr precedentRangePtr)
        {
            try
            {
                return d_getSheetName(Ptr, precedentRangePtr);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                            throw new NativeException();
            }
        }

        /// <summary>
        /// The Area is returned through an out parameter instead of a return value; native code
        /// writes it to the address the marshaler supplies.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void getAreaDelegate(IntPtr instance, IntPtr precedentRangePtr, out Area area);

        [System.Diagnostics.DebuggerNonUserCode]
        public void _getArea(IntPtr precedentRangePtr, out Area area)
        {
            try
            {
                d_getArea(Ptr, precedentRangePtr, out area);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                            throw new NativeException();
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int getRangeColorIndexDelegate(IntPtr instance, IntPtr precedentRangePtr);

        [System.Diagnostics.DebuggerNonUserCode]
        public int _getRangeColorIndex(IntPtr precedentRangePtr)
        {
            try
            {
                return d_getRangeColorIndex(Ptr, precedentRangePtr);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                            throw new NativeException();
            }
        }

        /// <summary>
        /// This count sizes the int array handed to _getOutputVec, which also receives no length.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int getOutputVecCountDelegate(IntPtr instance);

        [System.Diagnostics.DebuggerNonUserCode]
        public int _getOutputVecCount()
        {
            try
            {
                return d_getOutputVecCount(Ptr);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                            throw new NativeException();
            }
        }

        /// <summary>
        /// The int[] is marshaled by default as a pointer to its first element, and native code
        /// writes the output values into it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void getOutputVecDelegate(IntPtr instance, int[] outputVec);

        [System.Diagnostics.DebuggerNonUserCode]
        public void _getOutputVec(int[] outputVec)
        {
            try
            {
                d_getOutputVec(Ptr, outputVec);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                            throw new NativeException();
            }
        }

        /// <summary>
        /// Load and the constructor never call _destroy, so the owner of this wrapper decides when
        /// the native object is destroyed. Ptr keeps its value afterwards.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void destroyDelegate(IntPtr instance);

        [System.Diagnostics.DebuggerNonUserCode]
        public void _destroy()
        {
            try
            {
                d_destroy(Ptr);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                            throw new NativeException();
            }
        }
    }

    /// <summary>
    /// Pairs one piece of formula text with the color index that native code gave it.
    /// </summary>
    class SubText
    {
        public SubText(String subFormula, int colorIndex)
        {
            this.SubFormula = subFormula;
            this.ColorIndex = colorIndex;
        }
        
        public String SubFormula { get; set; }
        public int ColorIndex { get; set; }
    }

    /// <summary>
    /// One precedent range: its sheet name, its cell area and its color index, as read in Load.
    /// </summary>
    class PrecedentRange
    {
        public PrecedentRange(String sheetName, Area area, int colorIndex)
        {
            this.SheetName = sheetName;
            // Builds a fresh Area from the four fields, passed in the order StartRow, EndRow,
            // StartCol, EndCol, which must match the order of the Area constructor's parameters.
            this.Area = new Area(area.StartRow, area.EndRow, area.StartCol, area.EndCol);
            this.ColorIndex = colorIndex;
        }

        public String SheetName { get; set; }
        public Area Area { get; set; }
        public int ColorIndex { get; set; }
    }

}
