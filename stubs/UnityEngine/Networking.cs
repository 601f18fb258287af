// Stand-in for the engine's WWW and UnityEngine.Networking (see README.md): System.Net requests to the hosts UNITY_HOST_MAP gives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction
    {
        volatile HostMap.Result result;

        public WWW(string url)
        {
            this.url = url;
            HostMap.Run(() => result = HostMap.Fetch("GET", url, null, null));
        }

        // POST when postData is given, else GET; the headers go with the request.
        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            this.url = url;
            HostMap.Run(() => result = HostMap.Fetch(postData != null ? "POST" : "GET", url, postData, null, headers));
        }

        public string url { get; private set; }
        public bool isDone { get { return result != null; } }
        public override bool keepWaiting { get { return result == null; } }
        public byte[] bytes { get { return isDone ? result.data : new byte[0]; } }
        public string text { get { return Encoding.UTF8.GetString(bytes); } }
        public string error { get { return isDone ? result.error : null; } }
    }
}

namespace UnityEngine.Networking
{
    // Rewrites a URL to the address UNITY_HOST_MAP gives its host ("host=addr:port,...;*=addr:port",
    // default "*=127.0.0.1:8765") and sends it there; no other address is ever contacted.
    internal static class HostMap
    {
        internal sealed class Result
        {
            public long code;
            public byte[] data = new byte[0];
            public string error;
            public bool networkError;
        }

        // Each request on a thread of its own: blocking requests do not wait for the thread pool to grow.
        internal static void Run(Action request) { new Thread(() => request()) { IsBackground = true }.Start(); }

        internal static Uri Map(string url, out string host)
        {
            var uri = new Uri(url);
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new NotSupportedException("Unsupported scheme: " + url);
            }
            host = uri.Host;
            string map = Environment.GetEnvironmentVariable("UNITY_HOST_MAP");
            string target = null, wildcard = null;
            foreach (string entry in (string.IsNullOrEmpty(map) ? "*=127.0.0.1:8765" : map).Split(',', ';'))
            {
                int eq = entry.IndexOf('=');
                string name = eq < 0 ? "" : entry.Substring(0, eq).Trim();
                if (name == "*")
                {
                    wildcard = entry.Substring(eq + 1).Trim();
                }
                else if (string.Equals(name, host, StringComparison.OrdinalIgnoreCase))
                {
                    target = entry.Substring(eq + 1).Trim();
                }
            }
            target = target ?? wildcard;
            if (target == null)
            {
                throw new WebException("Host not in UNITY_HOST_MAP: " + host);
            }
            // The servers behind the map speak plain HTTP.
            return new Uri("http://" + target + uri.PathAndQuery);
        }

        internal static Result Fetch(string method, string url, byte[] body, string contentType, Dictionary<string, string> headers = null)
        {
            var result = new Result();
            try
            {
                string host;
                var request = (HttpWebRequest)WebRequest.Create(Map(url, out host));
                request.Method = method;
                request.Proxy = null;
                // Redirects are not followed in this stub, so a 3xx status and its body come back
                // as the result; UnityWebRequest follows them up to its redirectLimit, 32 by
                // default.
                request.AllowAutoRedirect = false;
                request.Headers["X-Original-Host"] = host;
                if (headers != null)
                {
                    foreach (var h in headers)
                    {
                        if (h.Key == "Content-Type") contentType = h.Value; else request.Headers[h.Key] = h.Value;
                    }
                }
                if (body != null)
                {
                    request.ContentType = contentType;
                    using (Stream s = request.GetRequestStream())
                    {
                        s.Write(body, 0, body.Length);
                    }
                }
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException e) when (e.Response != null)
                {
                    response = (HttpWebResponse)e.Response;
                }
                using (response)
                using (var memory = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(memory);
                    result.data = memory.ToArray();
                    result.code = (long)response.StatusCode;
                    if (result.code >= 400)
                    {
                        result.error = "HTTP/1.1 " + result.code + " " + response.StatusDescription;
                    }
                }
            }
            catch (Exception e)
            {
                result.networkError = true;
                result.error = e.Message;
            }
            return result;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; private set; }
        public override bool isDone { get { return webRequest.isDone; } }
    }

    public class UnityWebRequest : IDisposable
    {
        volatile HostMap.Result result;

        public UnityWebRequest(string url)
        {
            this.url = url;
        }

        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone { get { return result != null; } }
        public long responseCode { get { return isDone ? result.code : 0; } }
        public bool isNetworkError { get { return isDone && result.networkError; } }
        public bool isHttpError { get { return isDone && !result.networkError && result.code >= 400; } }
        public string error { get { return isDone ? result.error : null; } }

        public UnityWebRequestAsyncOperation Send()
        {
            return SendWebRequest();
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Each call starts a new fetch in this stub, so a second send goes out again; Unity
            // throws InvalidOperationException when a request is sent twice.
            HostMap.Run(() =>
            {
                HostMap.Result r = HostMap.Fetch("GET", url, null, null);
                if (downloadHandler != null)
                {
                    downloadHandler.received = r.data;
                }
                result = r;
            });
            return new UnityWebRequestAsyncOperation(this);
        }

        /// <summary>
        /// Dispose does nothing in this stub; in Unity it frees the request and, by default, its
        /// download handler.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class DownloadHandler
    {
        internal byte[] received;

        public byte[] data { get { return received; } }
        public string text { get { return received == null ? null : Encoding.UTF8.GetString(received); } }
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D loaded;

        // Decoded on first use, on the caller's (main) thread; null when the data is no image.
        public Texture2D texture
        {
            get
            {
                if ((object)loaded == null && received != null)
                {
                    var t = new Texture2D(2, 2);
                    if (t.LoadImage(received))
                    {
                        loaded = t;
                    }
                }
                return loaded;
            }
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string url)
        {
            return new UnityWebRequest(url) { downloadHandler = new DownloadHandlerTexture() };
        }
    }
}
