/*
 * Base for service clients that build an XML request, compress it and post it over HTTP with
 * headers naming the call and the calling app. A subclass builds a document with CreateXmlDocument
 * and AppendChildNode, turns it into bytes, then calls PostToServer. PostToServer deflates the
 * bytes, sends them through HttpHelper and returns the inflated response body. Url and AppName are
 * set once in the constructor and read on every post.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Text;
using System.IO;

namespace Foresight.Service
{
    public class ForesightServiceClientBase
    {
        /// <summary>
        /// Read once, when the type is first used, so a later change of host name is not seen.
        /// </summary>
        public static readonly string HOSTNAME = System.Net.Dns.GetHostName();

        public string Url { get; private set; }

        public string AppName { get; private set; }

        /// <summary>
        /// Not read by any request path; the HTTP client sets its own 100 second limit
        /// separately.
        /// </summary>
        public int Timeout { get; set; } = 100;

        public ForesightServiceClientBase(string appname, string url)
        {
            Url = url;
            AppName = appname;
        }

        /// <summary>
        /// Blank input comes back unchanged, so null stays null and "  " stays "  " instead of
        /// being encoded. Other text is encoded as UTF-8 before Base64.
        /// </summary>
        public static string ToBase64String(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return s;

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// Blank input passes through unchanged, as in ToBase64String. Text that is not valid
        /// Base64 makes Convert throw FormatException.
        /// </summary>
        public static string FromBase64String(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return s;

            byte[] buf = Convert.FromBase64String(s);
            return Encoding.UTF8.GetString(buf);

        }

        public static XmlDocument CreateXmlDocument()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><root></root>");
            return doc;
        }

        public static byte[] ToBuffer(XmlDocument doc)
        {
            using (MemoryStream ms = new MemoryStream())
            {

                using (StreamWriter sw = new StreamWriter(ms, Encoding.UTF8))
                {

                    doc.Save(sw);
                }
                return ms.ToArray();
            }
        }


        public static XmlNode AppendChildNode(XmlNode parent, string nodename, string innertext)
        {
            XmlNode node = parent.OwnerDocument.CreateNode(XmlNodeType.Element, nodename, string.Empty);
            if ((string.IsNullOrWhiteSpace(innertext) == false))
                node.InnerText = innertext;
            parent.AppendChild(node);

            return node;
        }

        /// <summary>
        /// The response is always asked for decompressed, so the server's reply must be deflated. A
        /// null or empty body passes through Compress untouched, and then no request body is
        /// written.
        /// </summary>
        protected virtual byte[] PostToServer(string invokemethodname, bool isoneway, byte[] data)
        {
            byte[] cdata = Helper.Compress(data);
            KeyValuePair<string, string>[] headers = new KeyValuePair<string, string>[]
                {
                    new KeyValuePair<string, string>("X-InvokeMethod", invokemethodname),
                    new KeyValuePair<string, string>("X-OneWay", isoneway == true? "1":"0"),
                    new KeyValuePair<string, string>("X-APPNAME", AppName)
                };


            return HttpHelper.PostToServerViaHttpWebRequest(Url, headers, cdata, true);
        }





    }
}
