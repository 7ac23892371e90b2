// Stand-in for the back-end services that the Foresight.Service clients call; not the real services.
using System;
using System.IO;
using System.Net.Mail;
using System.Threading;
using System.Xml;
using Foresight.Service.Mail;

namespace Foresight.Service.Stubs
{
    /// <summary>
    /// /mail/: method "0" rebuilds the mail with MailMessageHelper.FromXml and delivers it as an
    /// .eml file to the pickup folder "mail" in the data folder. The reply is the mail's id, a long
    /// counting up from 1. A mail that SmtpClient can't deliver, such as one with no recipient, is
    /// refused.
    /// </summary>
    public class MailService
    {
        public const string SENDER = "stand-in@localhost";

        private readonly string _PickupFolder;
        private long _LastId;

        public MailService(string datafolder)
        {
            _PickupFolder = Path.Combine(datafolder, "mail");
            Directory.CreateDirectory(_PickupFolder);
        }

        public byte[] Invoke(string method, string appname, byte[] payload)
        {
            if (method != "0")
                throw new NotSupportedException("Unknown mail method: " + method);

            XmlDocument doc = XmlHelper.FromBuffer(payload);
            using (MailMessage mail = MailMessageHelper.FromXml(doc.DocumentElement.SelectSingleNode("Mail")))
            {
                if (mail.From == null)
                    mail.From = new MailAddress(SENDER);
                using (SmtpClient client = new SmtpClient())
                {
                    client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                    client.PickupDirectoryLocation = _PickupFolder;
                    client.Send(mail);
                }
            }
            return BitConverter.GetBytes(Interlocked.Increment(ref _LastId));
        }
    }
}
