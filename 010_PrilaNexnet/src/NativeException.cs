/*
 * Wraps native failures in a managed exception and relays a native callback: Initialize turns the
 * function pointer from CallbackInfo into a delegate kept in a static field, and _handle invokes
 * it, converting any SEHException into a NativeException. Initialize must run before _handle,
 * because d_handle starts out null.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace PrilaNex.net
{
    [Serializable]
    class NativeException : Exception
    {
        /// <summary>
        /// Shared by every caller and set only by Initialize.
        /// </summary>
        static handleDelegate d_handle;

        public NativeException()
        {
        }

        public NativeException(string message)
            : base(message)
        {
        }

        public NativeException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected NativeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Keeps the native pointer and uses the base default message.
        /// </summary>
        public NativeException(IntPtr ptr)
            : base()
        {
            this.Ptr = ptr;
        }

        public IntPtr Ptr { get; private set; }

        public static void Initialize(ref CallbackInfo callbackInfo)
        {
            // The pointed-to function must match handleDelegate's parameterless void signature.
            d_handle = (handleDelegate)Marshal.GetDelegateForFunctionPointer(
                callbackInfo.NativeException_handle,
                typeof(handleDelegate));
        }

        private delegate void handleDelegate();
        [System.Diagnostics.DebuggerNonUserCode]
        static public void _handle()
        {
            try
            {
                d_handle();
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                // re-map all SEHExceptions to NativeExceptions
                // we have to do this in the callbacks that could call back into
                // native code (and then potentially throw a NativeException)
                throw new NativeException();
            }
        }
    }
}
