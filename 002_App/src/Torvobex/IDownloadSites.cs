using System.Collections.Generic;

namespace Torvobex
{
    /// <summary>
    /// The sites database that the core loads from sigdb3.dfx.
    /// </summary>
    public interface IDownloadSites
    {
        void CheckLinks(string links, bool fromContainer);

        void CancelSearch();

        Downloader GetDownloaderFor(LinkInfo link, bool loading);

        List<string> DecodeContainer(string path, ref string password);

        bool PredetectLinks(string text);
    }
}
