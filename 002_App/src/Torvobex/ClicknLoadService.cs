using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Core;

namespace Torvobex
{
    /// <summary>
    /// Click'n'Load: takes links from web pages on this machine. A POST to
    /// http://127.0.0.1:9666/flash/add with the form field "urls" (links, one a line) hands them
    /// to link detection and answers "success"; any other path answers 404.
    /// </summary>
    internal class ClicknLoadService
    {
        private HttpListener listener;

        /// <summary>
        /// Starts listening on 127.0.0.1:9666.
        /// </summary>
        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:9666/");
            listener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start(listener);
        }

        /// <summary>
        /// Stops listening and frees the port.
        /// </summary>
        public void Stop()
        {
            if (listener != null)
            {
                listener.Close();
                listener = null;
            }
        }

        private void Serve(object state)
        {
            HttpListener running = (HttpListener)state;
            while (running.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = running.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string answer = "";
                if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/flash/add")
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    string urls = HttpUtility.ParseQueryString(body)["urls"];
                    if (!string.IsNullOrEmpty(urls))
                    {
                        Log.Instance.DoLog(Log.LogImportance.Normal, "Click'n'Load links received");
                        DownloadCore.GetInstance().DownloadSites.CheckLinks(urls, false);
                    }
                    answer = "success";
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
