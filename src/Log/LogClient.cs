/*
 * Sends log records and resource-lock requests to a logging service. Each Write method builds an
 * XML document on the caller's thread, queues the post on the thread pool and swallows any error
 * there, so the caller is neither blocked nor failed by logging and gets no confirmation.
 * Overloads without a host name fill in HOSTNAME. Record kinds are told apart by the method codes
 * "0", "1", "2" and "5". The text returned by GetResourceLock (code "3") is what ReleaseLock (code
 * "4") sends back.
 */
using System;
using System.Text;
using System.Threading;
using System.Xml;

namespace Foresight.Service.Log
{
    public class LogClient : ForesightServiceClientBase
    {
        public LogClient(string appname, string url) : base(appname, url) { }

        public void WriteLog(string hostname, string customerid, string category, string logtype, string source, string message, string detail, string extmsg)
        {
            XmlDocument doc = CreateXmlDocument();
            AppendChildNode(doc.DocumentElement, "Host", hostname);
            AppendChildNode(doc.DocumentElement, "CustomerId", customerid);
            AppendChildNode(doc.DocumentElement, "Category", category);
            AppendChildNode(doc.DocumentElement, "Type", logtype);
            AppendChildNode(doc.DocumentElement, "Source", source);
            AppendChildNode(doc.DocumentElement, "Message", message);
            AppendChildNode(doc.DocumentElement, "Detail", detail);
            AppendChildNode(doc.DocumentElement, "ExtMessage", extmsg);
            // The document is captured by the closure and is fully built before it is queued, so
            // the worker only serializes and posts it. The empty catch keeps a failed post from
            // becoming an unhandled exception on the pool thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    this.WriteLog("0", doc);
                }
                catch
                { }
            });
        }

        public void WriteLog(string customerid, string category, string logtype, string source, string message, string detail, string extmsg)
        {
            WriteLog(HOSTNAME, customerid, category, logtype, source, message, detail, extmsg);
        }

        /// <summary>
        /// Shared by all log kinds: it serializes the document with ToBuffer and posts it as a
        /// one-way call under the given method code.
        /// </summary>
        private void WriteLog(string method, XmlDocument doc)
        {
            byte[] buffer = ToBuffer(doc);
            base.PostToServer(method, true, buffer); 
        }

        public void WriteServiceInvokeLog(string hostname, string remotehost, string url, DateTime requesttime, string methodname, string sessionid, double elapsed, string message, string detail)
        {
            XmlDocument doc = CreateXmlDocument();
            AppendChildNode(doc.DocumentElement, "Host", hostname);
            AppendChildNode(doc.DocumentElement, "RemoteHost", remotehost);
            AppendChildNode(doc.DocumentElement, "Url", url);
            // The request time is sent as its tick count rather than as formatted text.
            AppendChildNode(doc.DocumentElement, "RequestTime", requesttime.Ticks.ToString());
            AppendChildNode(doc.DocumentElement, "MethodName", methodname);
            AppendChildNode(doc.DocumentElement, "SessionId", sessionid);
            AppendChildNode(doc.DocumentElement, "Message", message);
            AppendChildNode(doc.DocumentElement, "Detail", detail);
            AppendChildNode(doc.DocumentElement, "Elapsed", elapsed.ToString());

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    this.WriteLog("1", doc);
                }
                catch
                { }
            });
        }

        public void WriteServiceInvokeLog(string remotehost, string url, DateTime requesttime, string methodname, string sessionid, double elapsed, string message, string detail)
        {
            WriteServiceInvokeLog(HOSTNAME, remotehost, url, requesttime, methodname, sessionid, elapsed, message, detail);
        }

        public void WriteApiFileProcessLog(string hostname, string customerid, DateTime starttime, string api, string filepath, string result, double elapsed, string detail)
        {
            XmlDocument doc = CreateXmlDocument();
            AppendChildNode(doc.DocumentElement, "Host", hostname);
            AppendChildNode(doc.DocumentElement, "CustomerId", customerid);
            AppendChildNode(doc.DocumentElement, "Api", api);
            AppendChildNode(doc.DocumentElement, "StartTime", starttime.Ticks.ToString());
            AppendChildNode(doc.DocumentElement, "FilePath", filepath);
            AppendChildNode(doc.DocumentElement, "Result", result);
            AppendChildNode(doc.DocumentElement, "Detail", detail);
            AppendChildNode(doc.DocumentElement, "Elapsed", elapsed.ToString());

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    this.WriteLog("2", doc);
                }
                catch
                { }
            });
        }

        public void WriteApiFileProcessLog(string customerid, DateTime starttime, string api, string filepath, string result, double elapsed, string detail)
        {
            WriteApiFileProcessLog(HOSTNAME, customerid, starttime, api, filepath, result, elapsed, detail);
        }

        public void WriteExecutionLog(string hostname, string customerid, string category, string serviceormethod, string source, DateTime starttime, double elapsed, string result, string detail)
        {
            XmlDocument doc = CreateXmlDocument();
            AppendChildNode(doc.DocumentElement, "Host", hostname);
            AppendChildNode(doc.DocumentElement, "CustomerId", customerid);
            AppendChildNode(doc.DocumentElement, "Category", category);
            // The service or method name is sent under the ServiceName element.
            AppendChildNode(doc.DocumentElement, "ServiceName", serviceormethod);
            AppendChildNode(doc.DocumentElement, "Source", source);
            AppendChildNode(doc.DocumentElement, "StartTime", starttime.Ticks.ToString());
            AppendChildNode(doc.DocumentElement, "Elapsed", elapsed.ToString());
            AppendChildNode(doc.DocumentElement, "Detail", detail);
            AppendChildNode(doc.DocumentElement, "Result", result);

            ThreadPool.QueueUserWorkItem(delegate 
            {
                try
                {
                    this.WriteLog("5", doc);
                }
                catch
                { }
            });
        }

        public void WriteExecutionLog(string customerid, string category, string serviceormethod, string source, DateTime starttime, double elapsed, string result, string detail)
        {
            WriteExecutionLog(HOSTNAME, customerid, category, serviceormethod, source, starttime, elapsed, result, detail);
        }

        /// <summary>
        /// Sends the Base64 form of the resource id, a space, then the lock duration in seconds;
        /// for example, an id that encodes to X with a duration of 30 gives "X 30". A reply of zero
        /// or one byte is taken as a refusal and throws. Otherwise the reply text is the lock id to
        /// hand to ReleaseLock.
        /// </summary>
        public string GetResourceLock(string resourceid, int locksecond)
        {
            string cmd = ToBase64String(resourceid) + " " + locksecond.ToString();
            byte[] buffer = Encoding.UTF8.GetBytes(cmd);
            byte[] data = PostToServer("3", false, buffer);
            if (data == null || data.Length <= 1)
                throw new Exception("Failed to get resource lock.");
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Errors are swallowed, so a failed release is not reported to the caller.
        /// </summary>
        public void ReleaseLock(string lockid)
        {
            try
            {
                PostToServer("4", true, Encoding.UTF8.GetBytes(lockid));
            }catch
            {}
        }
    }
}
