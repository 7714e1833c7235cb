/*
 * Declares a callback type that reports a downloader's integer progress along with a file name.
 */
namespace DownloadCallbacks
{
    internal delegate void ProgressHandler(Torvobex.Downloader downloader, int progress, string filename);
}
