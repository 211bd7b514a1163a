/*
 * Defines two exception types. NativeException is serializable and has the standard constructors.
 * FunctionStatusException carries a numeric status code and an optional ErrorType, which callers
 * such as SheetNamesScope write into the result before rethrowing.
 */
using System;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    [Serializable]
    class NativeException : Exception
    {
        public NativeException() { }
        public NativeException(string message) : base(message) { }
        public NativeException(string message, Exception inner) : base(message, inner) { }
        protected NativeException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
    class FunctionStatusException : Exception
    {
        public int StatusCode
        {
            get;
            private set;
        }
        /// <summary>
        /// A null value lets callers choose their own fallback error.
        /// </summary>
        public ErrorType? ErrorValue
        {
            get;
            private set;
        }
        public FunctionStatusException(int code, string message, ErrorType? errorValue) : base(message) 
        {
            StatusCode = code;
            ErrorValue = errorValue;
        }
    }
}
