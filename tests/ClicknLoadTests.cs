/*
 * Checks that the link listener follows the ClicknLoadEnabled setting. With the setting on, a form
 * post to the add path yields the detected links in the posted order, and any other path answers
 * 404. With the setting off and the service resumed, connecting fails.
 */
using System;
using System.Linq;
using System.Net;
using Torvobex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Click'n'Load on 127.0.0.1:9666, started and stopped by the setting.
    /// </summary>
    public class ClicknLoadTests
    {
        private const string AddUrl = "http://127.0.0.1:9666/flash/add";

        public ClicknLoadTests()
        {
            TestHost.Ready();
        }

        [Fact]
        public void SettingStartsTheListenerThatDetectsPostedLinks()
        {
            string first = TestHost.Server.Add(10);
            string second = TestHost.Server.Add(20);
            // ResumeService is called after the setting changes, so the service picks up the new
            // value.
            TheConfig.Instance.Config.SetProperty("ClicknLoadEnabled", true);
            try
            {
                TestHost.Plugin.ResumeService();

                LinkInfo[] found = TestHost.Detect(() =>
                {
                    WebClient client = new WebClient();
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    // The urls field is one form value holding both links separated by CRLF. It is
                    // escaped so the line break survives form encoding, and the listener must
                    // answer with the body success.
                    Assert.Equal("success", client.UploadString(AddUrl, "urls=" + Uri.EscapeDataString(first + "\r\n" + second)));
                }).ToArray();

                Assert.Equal(new[] { first, second }, found.Select(link => link.Link).ToArray());
                WebException other = Assert.Throws<WebException>(() => new WebClient().DownloadString("http://127.0.0.1:9666/other"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)other.Response).StatusCode);
            }
            finally
            {
                // The setting is turned off in finally, so a failed assertion cannot leave the
                // listener open for later tests.
                TheConfig.Instance.Config.SetProperty("ClicknLoadEnabled", false);
                TestHost.Plugin.ResumeService();
            }
            WebException refused = Assert.Throws<WebException>(() => new WebClient().UploadString(AddUrl, "urls="));
            Assert.Equal(WebExceptionStatus.ConnectFailure, refused.Status);
        }
    }
}
