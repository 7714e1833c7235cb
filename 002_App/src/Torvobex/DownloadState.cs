/*
 * Lists the stages a download can be in, from not started to complete or failed.
 */
namespace Torvobex
{
    public enum DownloadState
    {
        None,
        Queued,
        GettingLink,
        Waiting,
        Downloading,
        Complete,
        DownloadError
    }
}
