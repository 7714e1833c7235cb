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

        public int ProgressPercentage
        {
            get { return TotalBytesToReceive > 0 ? (int)(BytesReceived * 100 / TotalBytesToReceive) : 0; }
        }
    }
}
