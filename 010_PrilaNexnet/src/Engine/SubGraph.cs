using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PrilaNex.net
{
    /// <summary>
    /// Wraps a native sub-graph (the precedents and dependents around one cell), made by
    /// CalculationHandler._getSubGraph. Every call passes Ptr as the native "this"; Ptr must stay
    /// valid until _destroy. A vertex is a block of one sheet and its vertex code (position, type
    /// and subtypes packed as GraphVertexTypeOffset says).
    /// </summary>
    internal class SubGraph
    {
        public SubGraph(IntPtr ptr)
        {
            Ptr = ptr;
        }

        public IntPtr Ptr { get; private set; }

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int vertexCountDelegate(IntPtr instance);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void getVertexDelegate(IntPtr instance, int vertexIndex, out int sheetIndex, out Area area, out int vertexCode, out GraphEdgeType edgeType);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void destroyDelegate(IntPtr instance);

        private static vertexCountDelegate d_vertexCount;
        private static getVertexDelegate d_getVertex;
        private static destroyDelegate d_destroy;

        public static void Initialize(ref CallbackInfo callbackInfo)
        {
            d_vertexCount = (vertexCountDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.SubGraph_vertexCount, typeof(vertexCountDelegate));
            d_getVertex = (getVertexDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.SubGraph_getVertex, typeof(getVertexDelegate));
            d_destroy = (destroyDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.SubGraph_destroy, typeof(destroyDelegate));
        }

        [DebuggerNonUserCode]
        public int _vertexCount()
        {
            try
            {
                return d_vertexCount(Ptr);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public void _getVertex(int vertexIndex, out int sheetIndex, out Area area, out int vertexCode, out GraphEdgeType edgeType)
        {
            try
            {
                d_getVertex(Ptr, vertexIndex, out sheetIndex, out area, out vertexCode, out edgeType);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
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
    }
}
