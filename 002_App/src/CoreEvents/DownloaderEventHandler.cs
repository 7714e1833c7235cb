namespace CoreEvents
{
    /// <summary>
    /// Called with the downloader that was added, updated or removed.
    /// </summary>
    internal delegate void DownloaderEventHandler(Torvobex.Downloader downloader);
}
