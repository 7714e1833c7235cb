namespace Torvobex
{
    /// <summary>
    /// The downloader for links that no site of the database claims.
    /// </summary>
    internal class FallbackDownloader : Downloader
    {
        public FallbackDownloader(LinkInfo link, bool loading) : base(link, loading)
        {
        }
    }
}
