using System;
using System.Runtime.InteropServices;

namespace PrilaNex.net
{
    /// <summary>
    /// Error values of the engine. The Excel errors carry Excel's own error numbers (xlErrNA is
    /// 2042), so a cell error read from Excel (Range.Value2 gives the int 0x800A0000 | number)
    /// and an engine error map one to one; the engine's own errors follow from 2100. None is no
    /// error. The several names of one error are the names the callers use.
    /// </summary>
    public enum ErrorType
    {
        None = 0,
        NONE = None,
        NoError = None,
        Null = 2000,
        NULL_ERROR = Null,
        NullError = Null,
        NullIntersection = Null,
        Div0 = 2007,
        DivZero = Div0,
        DIV0_ERROR = Div0,
        Value = 2015,
        VALUE_ERROR = Value,
        ValueError = Value,
        Ref = 2023,
        Reference = Ref,
        ReferenceError = Ref,
        REF_ERROR = Ref,
        Name = 2029,
        NAME_ERROR = Name,
        Num = 2036,
        Number = Num,
        NUM_ERROR = Num,
        NA = 2042,
        Na = NA,
        NA_ERROR = NA,
        NotAvailable = NA,
        GettingData = 2043,
        EmptyResult = 2100,
        Empty = 2101,
        Blank = 2102,
        NOVALUE_ERROR = 2103,
        DefaultValue = 2104,
        MissingData = 2105,
        Ignore = 2106,
        NotApplicable = 2107,
        InvalidDataRef = 2108,
        CellNotFound = 2109,
        TIMEOUT = 2110,
        Http = 2111,
        CannotConnect = 2112,
        IdentityNotFound = 2113,
        EnterPassword = 2114,
        ErrorIcon = 2115,
    }

    /// <summary>
    /// Conversions between ErrorType, the int error code of a cell (as Excel's Value2 gives it)
    /// and the ErrorWrapper that carries an error in an object value.
    /// </summary>
    public static class ErrorTypeMethods
    {
        const int ErrorCodeBase = unchecked((int)0x800A0000);

        /// <summary>The worksheet errors as cell values.</summary>
        public static ErrorWrapper Null => ErrorType.Null.ToErrorWrapper();
        public static ErrorWrapper Div0 => ErrorType.Div0.ToErrorWrapper();
        public static ErrorWrapper Value => ErrorType.Value.ToErrorWrapper();
        public static ErrorWrapper Ref => ErrorType.Ref.ToErrorWrapper();
        public static ErrorWrapper Name => ErrorType.Name.ToErrorWrapper();
        public static ErrorWrapper Num => ErrorType.Num.ToErrorWrapper();
        public static ErrorWrapper NA => ErrorType.NA.ToErrorWrapper();

        public static int ToErrorCode(this ErrorType errorType)
        {
            return ErrorCodeBase | (int)errorType;
        }

        public static ErrorWrapper ToErrorWrapper(this ErrorType errorType)
        {
            return new ErrorWrapper(errorType.ToErrorCode());
        }

        /// <summary>An int that is no error code gives None.</summary>
        public static ErrorType ToErrorType(this int errorCode)
        {
            return (errorCode & unchecked((int)0xFFFF0000)) == ErrorCodeBase ? (ErrorType)(errorCode & 0xFFFF) : ErrorType.None;
        }

        public static ErrorType ToErrorType(this ErrorWrapper errorWrapper)
        {
            return errorWrapper.ErrorCode.ToErrorType();
        }

        /// <summary>A value that is no error (nor an error code) gives None.</summary>
        public static ErrorType ToErrorType(object value)
        {
            if (value is ErrorWrapper ew)
                return ew.ToErrorType();
            if (value is ErrorType et)
                return et;
            if (value is int code)
                return code.ToErrorType();
            return ErrorType.None;
        }
    }

    /// <summary>Excel's error values as the ints Range.Value2 gives for error cells.</summary>
    public enum ExcelErrorValue
    {
        Null = unchecked((int)0x800A0000) | 2000,
        Div0 = unchecked((int)0x800A0000) | 2007,
        Value = unchecked((int)0x800A0000) | 2015,
        Ref = unchecked((int)0x800A0000) | 2023,
        Name = unchecked((int)0x800A0000) | 2029,
        Num = unchecked((int)0x800A0000) | 2036,
        NA = unchecked((int)0x800A0000) | 2042,
        GettingData = unchecked((int)0x800A0000) | 2043,
    }
}
