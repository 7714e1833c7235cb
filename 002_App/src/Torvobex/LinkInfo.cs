using System;

namespace Torvobex
{
    /// <summary>
    /// A link as detected or as read back from the saved list.
    /// </summary>
    public class LinkInfo
    {
        public string Link { get; set; }
        public string FileName { get; set; }
        public string LoadedPath { get; set; }
        public string Type { get; set; }
        public string Password { get; set; }
        public string PageUrl { get; set; }
        public string Category { get; set; }
        public int Priority { get; set; }
        public ulong Size { get; set; }
        public bool UrlProtected { get; set; }
        public DateTime AddedDate { get; set; }
        public DateTime CompletedDate { get; set; }
        public DownloadState DownloadState { get; set; }
    }
}
