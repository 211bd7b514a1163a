// Part of the native engine stand-in: values made and read as the engine does, for the host that
// calls the add-in's exports (arguments in, results out). Same layout as NativeFunctions.
using System;
using System.Runtime.InteropServices;
using PrilaNex.net;

namespace PrilaNex.Engine
{
    public static class EngineValues
    {
        /// <summary>A new value: blank, or the given scalar (text, number, bool, error, Missing).</summary>
        public static IntPtr Scalar(object value = null)
        {
            NativeEngine.Load();
            IntPtr ptr = NativeFunctions.Create();
            new ExpressionValue(ptr).SetScalarValue(value);
            return ptr;
        }

        /// <summary>A new array value of the given cells (row by row).</summary>
        public static IntPtr Array(object[,] cells)
        {
            NativeEngine.Load();
            IntPtr ptr = NativeFunctions.Create();
            new ExpressionValue(ptr).CopyFromArray(cells);
            return ptr;
        }

        /// <summary>The cells of a value (a scalar is one cell); errors as ErrorWrapper, blanks as null.</summary>
        public static object[,] Read(IntPtr value)
        {
            return new ExpressionValue(value).GetArray();
        }

        public static void Free(IntPtr value)
        {
            NativeFunctions.Destroy(value);
        }

        /// <summary>A message the add-in handed the engine as a UTF-16 buffer with its length.</summary>
        public static string Message(IntPtr text, int length)
        {
            return text == IntPtr.Zero ? null : Marshal.PtrToStringUni(text, length);
        }
    }
}
