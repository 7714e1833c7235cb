using System;

namespace Torvobex
{
    /// <summary>
    /// Progress of one transfer: bytes received so far out of the total.
    /// </summary>
    public class MyDownloadProgressChangedEventArgs : EventArgs
    {
        public MyDownloadProgressChangedEventArgs(long bytesReceived, long totalBytesToReceive)
        {
            BytesReceived = bytesReceived;
            TotalBytesToReceive = totalBytesToReceive;
        }

        public long BytesReceived { get; private set; }

        public long TotalBytesToReceive { get; private set; }
    }
}
