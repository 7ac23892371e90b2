/*
 * Sends a push alert by posting a small XML document as UTF-8 text to ServerAddress and turning
 * the text reply into a result or an exception. It uses its own private XML helpers instead of
 * XmlHelper. It sends without compression and without the headers that the service client base
 * adds.
 */
using System;
using System.Net;
using System.Text;
using System.Xml;
using System.IO;

namespace Foresight.Service.MobileNotify
{
    public class MobileNotifyClient
    {
        public string ServerAddress { get; set; }
        public string AppName { get; set; }

        public MobileNotifyClient(string appname, string serveraddress)
        {
            this.ServerAddress = serveraddress;
            this.AppName = appname;
        }

        public string SendAlert(MessagePlatform platform, string devicetoken, string title, string body, int badge)
        {
            string msg = CreateMessage(platform, AppName, devicetoken, title, body, badge);
            var msgbytes = Encoding.UTF8.GetBytes(msg);
            var req = WebRequest.Create(ServerAddress) as HttpWebRequest;
            req.Method = "POST";
            // Set before anything is written, so the request goes out with a fixed length rather
            // than chunked.
            req.ContentLength = msgbytes.Length;
            req.KeepAlive = false;


            using (var reqstream = req.GetRequestStream())
            {
                reqstream.Write(msgbytes, 0, msgbytes.Length);
            }


            string ret = string.Empty;
            using (var resstream = req.GetResponse().GetResponseStream())
            {
                using (var sr = new StreamReader(resstream))
                {
                    ret = sr.ReadToEnd();
                }
            }
            if (string.IsNullOrWhiteSpace(ret))
                return string.Empty;
            // The reply is split on the ª character. With no separator, the whole text is
            // returned, so "abc" gives "abc". "abcª" returns "abc", and "abcªerr" throws an
            // Exception with the message "err". Parts after the second are ignored.
            var retsa = ret.Split('ª');
            if (retsa.Length == 1)
                return ret;

            if (string.IsNullOrWhiteSpace(retsa[1]))
                return retsa[0];

            throw new Exception(retsa[1]);
        }

        private static string CreateMessage(MessagePlatform platform, string appname, string devicetoken, string title, string body, int badge)
        {
            var doc = CreateXmlDocument();
            // The platform is sent as its enum number.
            AppendChildNode(doc.DocumentElement, "Platform", ((int)platform).ToString());
            AppendChildNode(doc.DocumentElement, "AppName", appname);
            AppendChildNode(doc.DocumentElement, "Token", devicetoken);
            AppendChildNode(doc.DocumentElement, "Title", title);
            AppendChildNode(doc.DocumentElement, "Body", body);
            AppendChildNode(doc.DocumentElement, "Badge", badge.ToString());

            // InnerXml includes the XML declaration, so the posted text starts with it.
            return doc.InnerXml;
        }

        private static XmlDocument CreateXmlDocument()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?><root></root>");
            return doc;
        }

        private static XmlNode AppendChildNode(XmlNode parent, string nodename, string innertext)
        {
            XmlNode node = parent.OwnerDocument.CreateNode(XmlNodeType.Element, nodename, string.Empty);
            // A null or blank value, such as an empty title, produces an empty element.
            if ((string.IsNullOrWhiteSpace(innertext) == false))
                node.InnerText = innertext;
            parent.AppendChild(node);

            return node;
        }

    }
}
