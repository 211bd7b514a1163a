/*
 * Exception that carries a numeric status code and an optional ErrorType alongside its message.
 */
using System;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    class FunctionStatusException : Exception
    {
        public int StatusCode { get; private set; }

        public ErrorType? ErrorValue { get; private set; }

        public FunctionStatusException(int code, string message, ErrorType? errorValue = null)
            : base(message)
        {
            StatusCode = code;
            ErrorValue = errorValue;
        }

        /// <summary>
        /// Casts the ErrorCode to its integer value and leaves ErrorValue null.
        /// </summary>
        public FunctionStatusException(ErrorCode code, string message) : this((int)code, message) { }
    }
}
