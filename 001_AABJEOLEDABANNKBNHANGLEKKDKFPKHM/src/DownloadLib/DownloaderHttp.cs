using Torvobex;

namespace DownloadLib
{
	/// <summary>
	/// The site of plain web links (http and https).
	/// </summary>
	public class DownloaderHttp : Downloader
	{
		public static string DisplayName = "Web links (http, https)";

		public DownloaderHttp(LinkInfo link, bool loading) : base(link, loading)
		{
		}
	}
}
