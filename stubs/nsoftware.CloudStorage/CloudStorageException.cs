// Stand-in for the exception type of the nsoftware Cloud Storage components.
// Code is the HTTP status of a failed Graph call (0 for licence, connection, timeout and local file errors);
// Message carries the status, the Graph error code and the Graph error message, which the callers' catch blocks read.
using System;

namespace nsoftware.CloudStorage
{
    public class CloudStorageException : Exception
    {
        public int Code { get; }

        internal CloudStorageException(int code, string message, Exception inner = null) : base(message, inner)
        {
            Code = code;
        }
    }
}
