// Stand-in for the push service that MobileNotifyClient calls; it records alerts, it sends none.
using System;
using System.IO;
using System.Xml;

namespace Foresight.Service.Stubs
{
    /// <summary>
    /// /notify/: plain XML. Each alert is recorded as a line of notify.txt in the data folder, its id
    /// first, and answered with that id, counting up from 1. An alert with a blank Token is answered
    /// with 'ª' and the reason.
    /// </summary>
    public class NotifyService
    {
        private readonly string _File;
        private long _LastId;

        public NotifyService(string datafolder)
        {
            _File = Path.Combine(datafolder, "notify.txt");
        }

        public string Invoke(byte[] body)
        {
            XmlNode root = XmlHelper.FromBuffer(body).DocumentElement;
            if (string.IsNullOrWhiteSpace(XmlHelper.GetSubNodeInnerText(root, "Token")))
                return "ªThe device token is blank.";

            lock (_File)
            {
                long id = ++_LastId;
                File.AppendAllText(_File, id + LogService.FormatFields(root) + Environment.NewLine);
                return id.ToString();
            }
        }
    }
}
