/*
 * Pairs a scan failure's message and optional inner exception with an ErrorCodes value, 9 for
 * parsing errors or 10 for insufficient permissions, kept read-only in ErrorCode.
 */
using System;

namespace ScaResolver.ScanExecutor
{
    /// <summary>
    /// The values are the process exit codes.
    /// </summary>
    public enum ErrorCodes
    {
        ParsingError = 9,
        InsufficientPermissions = 10
    }

    public sealed class ScanExecutionException : Exception
    {
        public ScanExecutionException(string message, ErrorCodes errorCode, Exception innerException = null)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public ErrorCodes ErrorCode { get; }
    }
}
