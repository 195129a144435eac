// Stand-in for the event arguments of the nsoftware Cloud Storage components (OnProgress, OnHeader, OnLog).
using System;

namespace nsoftware.CloudStorage
{
    public class CloudStorageProgressEventArgs : EventArgs
    {
        public long BytesTransferred { get; }
        public long TotalBytes { get; }
        public int PercentDone { get; }

        internal CloudStorageProgressEventArgs(long bytesTransferred, long totalBytes, int percentDone)
        {
            BytesTransferred = bytesTransferred;
            TotalBytes = totalBytes;
            PercentDone = percentDone;
        }
    }

    public class CloudStorageHeaderEventArgs : EventArgs
    {
        public string Field { get; }
        public string Value { get; }

        internal CloudStorageHeaderEventArgs(string field, string value)
        {
            Field = field;
            Value = value;
        }
    }

    public class CloudStorageLogEventArgs : EventArgs
    {
        public string Message { get; }

        internal CloudStorageLogEventArgs(string message)
        {
            Message = message;
        }
    }
}
