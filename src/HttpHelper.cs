/*
 * Posts raw bytes to a URL and returns the response body, optionally inflating it, through either
 * HttpWebRequest or one shared HttpClient. The static constructor runs before the class is first
 * used and changes process-wide ServicePointManager settings. Those settings affect every
 * HttpWebRequest in the process, not only the ones made here. Both post paths block until the
 * whole response has been read and throw on a failed status: the HttpClient path through
 * EnsureSuccessStatusCode, the HttpWebRequest path through the WebException from GetResponse.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Security.Authentication;

namespace Foresight.Service
{
    internal static class HttpHelper
    {
        static HttpHelper()
        {
            // The handler is added to any existing ones rather than replacing them. It accepts a
            // server certificate only when there are no policy errors.
            ServicePointManager.ServerCertificateValidationCallback += CertificateValidationCallback;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // Only raises the limit, so a higher value set elsewhere is kept.
            if (ServicePointManager.DefaultConnectionLimit < 512)
                ServicePointManager.DefaultConnectionLimit = 512;
        }

        static HttpClient _Client = null;
        static object _syncobj = new object();
        /// <summary>
        /// Uses double-checked creation. The unlocked read returns the shared client on the fast
        /// path, and the second check inside the lock stops two threads that both saw null from
        /// building two clients.
        /// </summary>
        static HttpClient CreateClient()
        {
            var cli = _Client;
            if (cli != null)
                return cli;

            lock (_syncobj)
            {
                if (_Client != null)
                    return _Client;

                // UseProxy false sends requests straight to the server. The 100 second timeout
                // applies to every request made on this shared client.
                _Client = new HttpClient(new HttpClientHandler()
                {
                    SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12,
                    UseProxy = false,
                    ServerCertificateCustomValidationCallback = ServerCertificateCustomValidation,
                    MaxConnectionsPerServer = 512,
                });
                _Client.Timeout = TimeSpan.FromSeconds(100);
                return _Client;
            }
        }
        private static bool ServerCertificateCustomValidation(
          HttpRequestMessage requestMessage,
          System.Security.Cryptography.X509Certificates.X509Certificate2 certificate,
          System.Security.Cryptography.X509Certificates.X509Chain chain,
          System.Net.Security.SslPolicyErrors sslErrors)
        {
            return sslErrors == System.Net.Security.SslPolicyErrors.None;
        }

        private static bool CertificateValidationCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        public static byte[] PostToServerViaHttpClient(string url, KeyValuePair<string, string>[] headers, byte[] data, bool decompressresponse)
        {
            using (var content = new ByteArrayContent(data))
            {
                if ((headers != null) && (headers.Length > 0))
                {
                    foreach (var item in headers)
                    {
                        // Headers are set on the content object. Custom names are accepted there,
                        // but a standard request-only header name makes Add throw.
                        content.Headers.Add(item.Key, item.Value);
                    }
                }

                var rtask = CreateClient().PostAsync(url, content);
                // Reading .Result blocks the calling thread until the response arrives.
                rtask.Result.EnsureSuccessStatusCode();

                var rcontent = rtask.Result.Content;
                var stask = rcontent.ReadAsStreamAsync();
                byte[] results;
                if (decompressresponse)
                    results = Helper.Decompress(stask.Result);
                else
                    results = Helper.ReadBytesFromStream(stask.Result);
                stask.Result.Close();
                content.Dispose();

                return results;
            }
        }

        public static byte[] PostToServerViaHttpWebRequest(string url, KeyValuePair<string, string>[] headers, byte[] data, bool decompressresponse)
        {
            var req = WebRequest.Create(url) as HttpWebRequest;
            req.Method = "POST";
            req.ContentType = "application/octet-stream";
            req.Proxy = null;
            // With KeepAlive false, the connection is closed after each call instead of being
            // reused.
            req.KeepAlive = false;
            if ((headers != null) && (headers.Length > 0))
            {
                foreach (var item in headers)
                {
                    req.Headers.Add(item.Key, item.Value);
                }
            }

            // With no data, nothing is written and the POST goes out with an empty body.
            if ((data != null) && (data.Length > 0))
            {
                using (var ios = req.GetRequestStream())
                {
                    ios.Write(data, 0, data.Length);
                }
            }

            using (var resstream = req.GetResponse().GetResponseStream())
            {

                byte[] results;
                if (decompressresponse)
                    results = Helper.Decompress(resstream);
                else
                    results = Helper.ReadBytesFromStream(resstream);
                resstream.Close();
                return results;
            }

        }

    }
}
