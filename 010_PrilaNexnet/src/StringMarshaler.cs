/*
 * Passes .NET strings to native code as zero-terminated UTF-8 and reads such strings back. Short
 * strings go into 16-byte blocks kept in a pool. CleanUpNativeData returns pooled blocks to the
 * unused bag instead of freeing them, while larger one-off allocations are freed there. Each
 * pooled block is owned by a Buffer whose finalizer releases it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace PrilaNex.net
{
    public class StringMarshaler : ICustomMarshaler
    {
        /// <summary>
        /// Owns one pooled native block; the buffers map keeps it reachable while the marshaler
        /// lives, and the memory is freed only when the Buffer is finalized.
        /// </summary>
        private class Buffer
        {
            private IntPtr ptr;
            public Buffer(IntPtr ptr)
            {
                this.ptr = ptr;
            }
            ~Buffer()
            {
                Marshal.FreeCoTaskMem(ptr);
            }
        }
        [ThreadStatic]
        private static bool buffersNotCreated;

        /// <summary>
        /// unused holds pooled blocks free for reuse, while buffers records every pooled pointer so
        /// cleanup can tell pooled blocks from one-off allocations.
        /// </summary>
        ConcurrentBag<IntPtr> unused = new ConcurrentBag<IntPtr>();
        ConcurrentDictionary<IntPtr, Buffer> buffers = new ConcurrentDictionary<IntPtr, Buffer>();
        public void CleanUpManagedData(object ManagedObj)
        {
            // Not needed, really - we do not manipulate the returned object in any way
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            if (pNativeData == IntPtr.Zero)
                return;
            Buffer buffer;
            // Pooled pointers go back to the bag for reuse rather than being freed.
            if (buffers.TryGetValue(pNativeData, out buffer))
            {
                unused.Add(pNativeData);
                return;
            }
            // We allocated this, so we need to free it.
            Marshal.FreeCoTaskMem(pNativeData);
        }

        public int GetNativeDataSize()
        {
            // Returning -1 tells the runtime the native size is not fixed, as for a reference
            // type.
            return -1;
        }

        private void EnsureBuffers()
        {
            if (buffersNotCreated)
            {
                // When the flag is set, preallocates four 16-byte blocks and registers each in
                // both collections.
                for (int i = 0; i < 4; i++)
                {
                    IntPtr ptr = Marshal.AllocCoTaskMem(16);
                    Buffer buffer = new Buffer(ptr);
                    unused.Add(ptr);
                    buffers.TryAdd(ptr, buffer);
                }
                buffersNotCreated = false;
            }
        }
        public unsafe IntPtr MarshalManagedToNative(object ManagedObj)
        {
            // Assume the object is a string.
            string str = ManagedObj as string;
            if (str == null)
                return IntPtr.Zero;

            // One of the 16 bytes is held back for the terminating zero.
            int bufferSize = 16 - 1;
            EnsureBuffers();
            IntPtr val;
            // If the bag is empty, a fresh 16-byte block is allocated and registered as pooled so
            // that cleanup recycles it.
            if (!unused.TryTake(out val))
            {
                val = Marshal.AllocCoTaskMem(16);
                Buffer buffer = new Buffer(val);
                buffers.TryAdd(val, buffer);
            }

            fixed (char* p = str)
            {
                int charsUsed;
                int bytesUsed;
                bool charFit;
                var encoder = Encoding.UTF8.GetEncoder();
                encoder.Convert(p, str.Length, (byte*)val, bufferSize, true, out charsUsed, out bytesUsed, out charFit);
                // For example, a 20-character string does not fit in 15 bytes, so the pooled block
                // goes back to the bag and 81 bytes are allocated: four per char plus the zero.
                // This block is not in buffers, so CleanUpNativeData frees it.
                if (!charFit)
                {
                    unused.Add(val);
                    bufferSize = str.Length * 4 + 1;
                    val = Marshal.AllocCoTaskMem(bufferSize);
                    Encoding.UTF8.GetEncoder().Convert(p, str.Length, (byte*)val, bufferSize, true, out charsUsed, out bytesUsed, out charFit);
                }
                ((byte*)val)[bytesUsed] = 0;
            }
            return val;
        }

        public unsafe object MarshalNativeToManaged(IntPtr pNativeData)
        {
            int length = 0;
            sbyte* scan = (sbyte*) pNativeData;
            // Counts bytes up to the first zero, then decodes that many as UTF-8.
            while(*scan++ != 0)
            {
                length++;
            }
            return new String((sbyte *)pNativeData, 0, length, Encoding.UTF8);
        }

        public static ICustomMarshaler GetInstance(string name)
        {
            // The cookie is ignored; each call gets a new marshaler with its own pool.
            return new StringMarshaler();
        }

        public static void SendToNative(string value, out IntPtr strPtr, out int length)
        {
            if (value == null)
            {
                strPtr = IntPtr.Zero;
                length = 0;
                return;
            }
            // Unlike the marshaler, this copies the string as UTF-16 and reports its length in
            // chars; a null value yields a zero pointer and length 0.
            strPtr = Marshal.StringToCoTaskMemUni(value);
            length = value.Length;
        }

    }

}
