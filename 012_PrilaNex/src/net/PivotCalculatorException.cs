/*
 * A serializable exception type that adds no members and passes each constructor's arguments to
 * Exception.
 */
using System;
using System.Runtime.Serialization;
using System.Web;

namespace PrilaNex.net
{
    [Serializable]
    public class PivotCalculatorException : Exception
    {
        public PivotCalculatorException()
        {
        }

        public PivotCalculatorException(string message) : base(message)
        {
        }

        public PivotCalculatorException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Exception implements ISerializable, so deserialization needs this constructor to rebuild
        /// the instance from SerializationInfo.
        /// </summary>
        protected PivotCalculatorException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
