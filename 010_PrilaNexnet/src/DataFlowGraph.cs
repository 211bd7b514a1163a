/*
 * Exposes a native data-flow graph object to managed code. An instance holds only the native
 * pointer, and every query is forwarded to a native entry point taken from CallbackInfo.
 * Initialize must run before any instance method, because it fills the static delegate fields that
 * all instances share; until then each field is null and a call throws NullReferenceException. The
 * graph is addressed first by subgraph index, then by vertex index within that subgraph, and
 * native SEH failures surface as NativeException.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace PrilaNex.net {
    internal class DataFlowGraph {
        /// <summary>
        /// Wraps an existing native pointer without checking it; nothing here allocates the native
        /// object.
        /// </summary>
        public DataFlowGraph(IntPtr ptr) {
            Ptr = ptr;
        }

        public IntPtr Ptr {
            get;
            private set;
        }

        /// <summary>
        /// ThisCall makes the marshaler pass the first IntPtr argument as the native this pointer,
        /// so each delegate below maps onto a native member function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int subGraphCountDelegate(IntPtr instance);
        /// <summary>
        /// The returned native text is converted by the StringMarshaler custom marshaler, which the
        /// runtime locates by the full type name given here.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string subGraphFuncNameDelegate(IntPtr instance, int subGraphIndex);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int vertexCountDelegate(IntPtr instance, int subGraphIndex);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void getVertexDelegate(IntPtr instance, int subGraphIndex,
          int vertexIndex, out int sheetIndex, out Area area, out int dependents);
        /// <summary>
        /// Only a pointer to depsArray reaches native code, with no length, so the caller must
        /// allocate it large enough beforehand; the dependents count from _getVertex for the same
        /// vertex is the size this class offers for that.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void getVertexDependentsDelegate(IntPtr instance, int subGraphIndex, int vertexIndex, [MarshalAs(UnmanagedType.LPArray)]int[] depsArray);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void destroyDelegate(IntPtr instance);
        /// <summary>
        /// formula comes back as a UTF-16 string; the interop layer copies it and frees the native
        /// buffer with CoTaskMemFree, so the native side has to allocate it that way.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void getVertexInfoDelegate(IntPtr instance, int subGraphIndex, int vertexIndex, 
          [MarshalAs(UnmanagedType.LPWStr)]out string formula, out int outputSheetIndex, out Area outputArea);

        /// <summary>
        /// Shared by all instances and null until Initialize; a second Initialize call replaces
        /// every field.
        /// </summary>
        private static subGraphCountDelegate d_subGraphCount = null;
        private static subGraphFuncNameDelegate d_subGraphFuncName = null;
        private static vertexCountDelegate d_vertexCount = null;
        private static getVertexDelegate d_getVertex = null;
        private static getVertexDependentsDelegate d_getVertexDependents = null;
        private static destroyDelegate d_destroy = null;
        private static getVertexInfoDelegate d_getVertexInfo = null;

        /// <summary>
        /// Turns each function pointer in callbackInfo into a typed delegate;
        /// GetDelegateForFunctionPointer cannot verify the signature, so each delegate type must
        /// match its native function exactly.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo) {
            d_subGraphCount =
                (subGraphCountDelegate)Marshal.GetDelegateForFunctionPointer(
                    callbackInfo.DataFlowGraph_subGraphCount,
                    typeof(subGraphCountDelegate));
            d_subGraphFuncName =
                (subGraphFuncNameDelegate)Marshal.GetDelegateForFunctionPointer(
                    callbackInfo.DataFlowGraph_subGraphFuncName,
                    typeof(subGraphFuncNameDelegate));
            d_vertexCount =
                (vertexCountDelegate)Marshal.GetDelegateForFunctionPointer(
                    callbackInfo.DataFlowGraph_vertexCount,
                    typeof(vertexCountDelegate));
            d_getVertex =
                (getVertexDelegate)Marshal.GetDelegateForFunctionPointer(
                    callbackInfo.DataFlowGraph_getVertex,
                    typeof(getVertexDelegate));
            d_getVertexDependents =
                (getVertexDependentsDelegate)Marshal.GetDelegateForFunctionPointer(
                    callbackInfo.DataFlowGraph_getVertexDependents,
                    typeof(getVertexDependentsDelegate));
            d_destroy =
                (destroyDelegate)Marshal.GetDelegateForFunctionPointer(
                    callbackInfo.DataFlowGraph_destroy,
                    typeof(destroyDelegate));
            d_getVertexInfo =
                (getVertexInfoDelegate)Marshal.GetDelegateForFunctionPointer(
                    callbackInfo.DataFlowGraph_getVertexInfo,
                    typeof(getVertexInfoDelegate));
        }

        /// <summary>
        /// Each wrapper catches SEHException from native code and throws NativeException instead,
        /// so callers deal with one managed exception type; DebuggerNonUserCode lets the debugger
        /// step over these forwards.
        /// </summary>
        [DebuggerNonUserCode]
        public int _subGraphCount() {
            try {
                return d_subGraphCount(Ptr);
            } catch(SEHException) {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public string _subGraphFuncName(int subGraphIndex) {
            try {
                return d_subGraphFuncName(Ptr, subGraphIndex);
            } catch(SEHException) {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public int _vertexCount(int subGraphIndex) {
            try {
                return d_vertexCount(Ptr, subGraphIndex);
            } catch(SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Returns the sheet, area and dependents count for one vertex in a single native call,
        /// with no managed range check on either index.
        /// </summary>
        [DebuggerNonUserCode]
        public void _getVertex(int subGraphIndex, int vertexIndex, out int sheetIndex, out Area area, out int dependents) {
            try {
                d_getVertex(Ptr, subGraphIndex, vertexIndex, out sheetIndex, out area, out dependents);
            } catch(SEHException) {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public void _getVertexDependents(int subGraphIndex, int vertexIndex, int[] depsArray) {
            try {
                d_getVertexDependents(Ptr, subGraphIndex, vertexIndex, depsArray);
            } catch(SEHException) {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Passes Ptr to the native destroy entry; Ptr keeps its value afterwards, so this instance
        /// should not be used again.
        /// </summary>
        [DebuggerNonUserCode]
        public void _destroy() {
            try {
                d_destroy(Ptr);
            } catch(SEHException) {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public void _getVertexInfo(int subGraphIndex, int vertexIndex, out string formula, out int outputSheetIndex, out Area outputArea) {
            try {
                d_getVertexInfo(Ptr, subGraphIndex, vertexIndex, out formula, out outputSheetIndex, out outputArea);
            } catch(SEHException) {
                throw new NativeException();
            }
        }
    }
}
