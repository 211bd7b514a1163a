/*
 * Wraps a native regions object, held as Ptr, by calling function pointers that the native side
 * supplies through CallbackInfo. Initialize must run before any instance is used, because the
 * delegates are static and stay null until it assigns them. Load asks for the region count and
 * fills an array with that many region pointers. For each region it then queries the sheet name,
 * the variable name and four integer flags, and builds a NamedVar from them. Each wrapper passes
 * Ptr as the native "this" and turns an SEHException from native code into a NativeException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PrilaNex.net
{
    class NamedVarsRegions
    {
        /// <summary>
        /// These delegates are shared by every instance and hold raw native entry points. Only
        /// Initialize assigns them.
        /// </summary>
        private static regionCountDelegate d_regionCount;
        private static getRegionsDelegate d_getRegions;
        private static regionSheetNameDelegate d_regionSheetName;
        private static regionNamedVarDelegate d_regionNamedVar;
        private static isErrorDelegate d_isError;
        private static isUsedDelegate d_isUsed;
        private static hasConstantDelegate d_hasConstant;
        private static isCircularDelegate d_isCircular;
        private static destroyDelegate d_destroy;

        public void Load()
        {
            // The count sets the array size, so it and the later fill must describe the same
            // native state. For example, a count of 3 gives a 3-slot array and 3 NamedVars, and a
            // count of 0 gives an empty list.
            int regionCount = _regionCount();

            IntPtr[] regionPtrArray = new IntPtr[regionCount];
            // The native side writes the region pointers into this managed buffer. IntPtr is
            // blittable, so the array is pinned during the call and its writes are visible
            // afterwards.
            _getRegions(regionPtrArray);

            NamedVars = new List<NamedVar>();
            for (int i = 0; i < regionCount; i++)
            {
                string sheet = _regionSheetName(regionPtrArray[i]);
                string namedVar = _regionNamedVar(regionPtrArray[i]);

                // A flag counts as true only when it is exactly 1; any other value, such as 2,
                // becomes false. Each NamedVar constructor also queries Excel, so Load needs an
                // active workbook.
                NamedVars.Add(new NamedVar(this, sheet, namedVar,
                    _isError(regionPtrArray[i]) == 1, _hasConstant(regionPtrArray[i]) == 1,
                    _isUsed(regionPtrArray[i]) == 1, _isCircular(regionPtrArray[i]) == 1));
            }
        }
        public List<NamedVar> NamedVars { get; private set; }
        /// <summary>
        /// Only stores the native pointer. No native call happens until Load or another wrapper
        /// runs.
        /// </summary>
        public NamedVarsRegions(IntPtr ptr)
        {
            Ptr = ptr;
        }
        public IntPtr Ptr { get; private set; }
        /// <summary>
        /// Turns each raw function pointer into its typed delegate. If a signature below does not
        /// match the native function, calls through that delegate corrupt the stack or arguments.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo)
        {
            d_regionCount = (regionCountDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.NamedVarsRegions_regionCount, typeof(regionCountDelegate));
            d_getRegions = (getRegionsDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.NamedVarsRegions_getRegions, typeof(getRegionsDelegate));
            d_regionSheetName = (regionSheetNameDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.NamedVarsRegions_regionSheetName, typeof(regionSheetNameDelegate));
            d_regionNamedVar = (regionNamedVarDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.NamedVarsRegions_regionNamedVar, typeof(regionNamedVarDelegate));
            d_isError = (isErrorDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.NamedVarsRegions_isError, typeof(isErrorDelegate));
            d_isUsed = (isUsedDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.NamedVarsRegions_isUsed, typeof(isUsedDelegate));
            d_hasConstant = (hasConstantDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.NamedVarsRegions_hasConstant, typeof(hasConstantDelegate));
            d_isCircular = (isCircularDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.NamedVarsRegions_isCircular, typeof(isCircularDelegate));
            d_destroy = (destroyDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.NamedVarsRegions_destroy, typeof(destroyDelegate));
        }
        /// <summary>
        /// DebuggerNonUserCode makes the debugger step over these thin wrappers. The
        /// NativeException thrown here carries no inner exception.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        public int _regionCount()
        {
            try
            {
                return d_regionCount(Ptr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }
        [System.Diagnostics.DebuggerNonUserCode]
        public void _getRegions(IntPtr[] regionPtrArray)
        {
            try
            {
                d_getRegions(Ptr, regionPtrArray);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }
        [System.Diagnostics.DebuggerNonUserCode]
        public string _regionSheetName(IntPtr regionPtr)
        {
            try
            {
                return d_regionSheetName(Ptr, regionPtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }
        [System.Diagnostics.DebuggerNonUserCode]
        public string _regionNamedVar(IntPtr regionPtr)
        {
            try
            {
                return d_regionNamedVar(Ptr, regionPtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }
        [System.Diagnostics.DebuggerNonUserCode]
        public int _isError(IntPtr regionPtr)
        {
            try
            {
                return d_isError(Ptr, regionPtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }
        [System.Diagnostics.DebuggerNonUserCode]
        public int _isUsed(IntPtr regionPtr)
        {
            try
            {
                return d_isUsed(Ptr, regionPtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }
        [System.Diagnostics.DebuggerNonUserCode]
        public int _hasConstant(IntPtr regionPtr)
        {
            try
            {
                return d_hasConstant(Ptr, regionPtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }
        [System.Diagnostics.DebuggerNonUserCode]
        public int _isCircular(IntPtr regionPtr)
        {
            try
            {
                return d_isCircular(Ptr, regionPtr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }
        [System.Diagnostics.DebuggerNonUserCode]
        public void _destroy()
        {
            try
            {
                d_destroy(Ptr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }
        /// <summary>
        /// ThisCall passes the first argument as the C++ object pointer, which is why every
        /// delegate takes the instance pointer first.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void destroyDelegate(IntPtr instance);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void getRegionsDelegate(IntPtr instance, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] regionPtrArray);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int hasConstantDelegate(IntPtr instance, IntPtr regionPtr);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int isCircularDelegate(IntPtr instance, IntPtr regionPtr);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int isErrorDelegate(IntPtr instance, IntPtr regionPtr);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int isUsedDelegate(IntPtr instance, IntPtr regionPtr);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int regionCountDelegate(IntPtr instance);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string regionNamedVarDelegate(IntPtr instance, IntPtr regionPtr);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string regionSheetNameDelegate(IntPtr instance, IntPtr regionPtr);
    }
}
