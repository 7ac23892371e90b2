/*
 * Creates short links and resolves them back through an HTTP service. Each call sends an XML
 * request under its method name and returns the reply bytes decoded as UTF-8 text, passing back
 * whatever text arrives, an empty string included.
 */
using System.Text;
using System.Xml;

namespace Foresight.Service.Mail
{
    public class ShortUrlClient : ForesightServiceClientBase
    {
        public ShortUrlClient(string appname, string url) : base(appname, url) { }

        public string CreateShortUrl(string custid, string source, string desturl, int expireseconds, string creator)
        {
            XmlDocument xmldoc = XmlHelper.CreateXmlDocument();
            XmlHelper.AppendChildNode(xmldoc.DocumentElement, "CustomerId", custid);
            XmlHelper.AppendChildNode(xmldoc.DocumentElement, "Source", source);
            XmlHelper.AppendChildNode(xmldoc.DocumentElement, "Url", desturl);
            // The lifetime is sent as a decimal count of seconds.
            XmlHelper.AppendChildNode(xmldoc.DocumentElement, "Expire", expireseconds.ToString());
            XmlHelper.AppendChildNode(xmldoc.DocumentElement, "Creator", creator);

            byte[] buffer = XmlHelper.ToBuffer(xmldoc);
            byte[] ret = PostToServer("CreateShortUrl", false, buffer);
            return Encoding.UTF8.GetString(ret);
        }

        /// <summary>
        /// The caller's host name is sent along with the id in the request.
        /// </summary>
        public string GetDestinationUrl(string id, string clienthost)
        {
            XmlDocument xmldoc = XmlHelper.CreateXmlDocument();
            XmlHelper.AppendChildNode(xmldoc.DocumentElement, "Id", id);
            XmlHelper.AppendChildNode(xmldoc.DocumentElement, "ClientHost", clienthost);

            byte[] buffer = XmlHelper.ToBuffer(xmldoc);
            byte[] ret = PostToServer("GetDestinationUrl", false, buffer);
            return Encoding.UTF8.GetString(ret);
        }
    }
}
