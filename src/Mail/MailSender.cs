/*
 * Sends a mail message to the service by wrapping it in an XML request and posting it through the
 * client base. Every overload ends in SendMail(companyid, category, source, sourceid,
 * MailMessage). That overload builds the document, posts it under method name "0" and reads the
 * reply as a number. The shorter overloads fill source and sourceid with empty strings, or build a
 * MailMessage from a recipient list, title and body.
 */
using System;
using System.Net.Mail;
using System.Xml;

namespace Foresight.Service.Mail
{
    public class MailSender : ForesightServiceClientBase
    {
        public MailSender(string appname, string url)
            : base(appname, url)
        {
        }
        public long SendMail(string companyid, string category, MailMessage msg)
        {
            return SendMail(companyid, category, string.Empty, string.Empty, msg);
        }

        public long SendMail(string companyid, string category, string source, string sourceid, MailMessage msg)
        {
            if (msg == null)
                throw new ArgumentNullException("Mail message is null");

            XmlDocument doc = CreateXmlDocument();
            AppendChildNode(doc.DocumentElement, "CustomerId", companyid);
            AppendChildNode(doc.DocumentElement, "Category", category);
            // A null source or sourceid is written as an empty string, which AppendChildNode turns
            // into an empty element.
            AppendChildNode(doc.DocumentElement, "Source", source == null ? string.Empty : source);
            AppendChildNode(doc.DocumentElement, "SourceId", sourceid == null ? string.Empty : sourceid);
            // The mail goes under its own element so that its fields stay apart from the routing
            // fields above.
            var mailnode = AppendChildNode(doc.DocumentElement, "Mail", null);
            MailMessageHelper.ToXml(mailnode, msg);
            // XmlHelper.ToBuffer saves through a stream, so the output uses the utf-8 encoding
            // declared in the document.
            byte[] data = XmlHelper.ToBuffer(doc);

            var result = PostToServer("0", false, data);
            // The first 8 bytes of the inflated reply are read as a long in the machine's byte
            // order. A reply shorter than 8 bytes makes BitConverter throw ArgumentException.
            return BitConverter.ToInt64(result, 0);
        }

        public long SendMail(string companyid, string category, string source, string sourceid, string[] toaddresses, string title, string body, bool isbodyhtml)
        {
            MailMessage message = new MailMessage();
            message.Subject = title;
            message.Body = body;
            message.IsBodyHtml = isbodyhtml;
            // A null or blank entry makes MailAddressCollection.Add throw. One entry may hold
            // several comma-separated addresses.
            foreach (string item in toaddresses)
            {
                message.To.Add(item);
            }
            return SendMail(companyid, category, source, sourceid, message);
        }

        public long SendMail(string companyid, string category, string[] toaddresses, string title, string body, bool isbodyhtml)
        {
            return SendMail(companyid, category, string.Empty, string.Empty, toaddresses, title, body, isbodyhtml);
        }

        public long SendMail(string companyid, string category, string source, string sourceid, MailAddress[] toaddresses, string title, string body, bool isbodyhtml)
        {
            MailMessage message = new MailMessage();
            message.Subject = title;
            message.Body = body;
            message.IsBodyHtml = isbodyhtml;
            foreach (var item in toaddresses)
            {
                message.To.Add(item);
            }
            return SendMail(companyid, category, source, sourceid, message);
        }

        public long SendMail(string companyid, string category, MailAddress[] toaddresses, string title, string body, bool isbodyhtml)
        {
            return SendMail(companyid, category, string.Empty, string.Empty, toaddresses, title, body, isbodyhtml);
        }
    }
}
