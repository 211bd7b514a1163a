using System;

namespace PrilaNex.Database
{
    /// <summary>What went wrong in a DbContext operation, for callers that answer each case.</summary>
    public enum DbErrorCode
    {
        Unknown,
        EntityExists,
        UniqueConstraintViolation = EntityExists,
        EntityNotFound,
        VersionMismatch,
        NotSupported
    }

    /// <summary>A database failure DbContext reports with its error code.</summary>
    public class DbContextException : Exception
    {
        public DbContextException(DbErrorCode errorCode, string message, Exception innerException = null)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public DbErrorCode ErrorCode { get; }
    }

    /// <summary>How a rights update changes a grant: grant or deny access, or remove the rule.</summary>
    public enum RightUpdateType
    {
        Grant,
        Deny,
        Delete
    }

    /// <summary>One rule of the internet (anonymous) user.</summary>
    public class InternetRight
    {
        public string RightName { get; set; }
        public string KeyColumnName { get; set; }
        public string KeyColumnValue { get; set; }
        public bool Access { get; set; }
        public string ImpliedBy { get; set; }
    }
}
