// Stand-in for the back-end services that the Foresight.Service clients call; not the real services.
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Foresight.Service.Stubs
{
    /// <summary>
    /// /shorturl/: created links are kept in memory until they expire; the short id is a number
    /// counting up, in hexadecimal.
    /// </summary>
    public class ShortUrlService
    {
        private readonly Dictionary<string, (string Url, DateTime Expires)> _Links = new Dictionary<string, (string Url, DateTime Expires)>();

        public byte[] Invoke(string method, string appname, byte[] payload)
        {
            XmlNode root = XmlHelper.FromBuffer(payload).DocumentElement;
            lock (_Links)
            {
                switch (method)
                {
                    case "CreateShortUrl":
                        string id = (_Links.Count + 1).ToString("x");
                        _Links[id] = (XmlHelper.GetSubNodeInnerText(root, "Url"), DateTime.UtcNow.AddSeconds(XmlHelper.GetSubNodeInteger(root, "Expire")));
                        return Encoding.UTF8.GetBytes(id);
                    case "GetDestinationUrl":
                        (string Url, DateTime Expires) link;
                        if (_Links.TryGetValue(XmlHelper.GetSubNodeInnerText(root, "Id"), out link) && link.Expires > DateTime.UtcNow)
                            return Encoding.UTF8.GetBytes(link.Url);
                        return new byte[0];
                    default:
                        throw new NotSupportedException("Unknown shorturl method: " + method);
                }
            }
        }
    }
}
