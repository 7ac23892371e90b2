/*
 * Converts a MailMessage to and from an XML element tree so a message can travel inside a service
 * request, and builds messages from plain values. ToXml writes the subject, body, HTML flag and
 * priority as child elements, each address as an element with Email and DisplayName attributes,
 * and attachment and linked-resource bytes as Base64. FromXml reads the same element names back
 * through XmlHelper, so both sides must agree on every name. Not everything survives a round trip:
 * only the linked resources of each alternate view are stored, and FromXml rebuilds each view from
 * the body as HTML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using System.Xml;

namespace Foresight.Service.Mail
{
    public static class MailMessageHelper
    {
        /// <summary>
        /// Reads from the stream's current position to its end in 1 KB chunks. A stream that has
        /// already been read to the end gives an empty array.
        /// </summary>
        public static byte[] ReadBytesFromStream(Stream stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[1024];
                int count = 0;
                do
                {
                    count = stream.Read(buf, 0, 1024);
                    if (count != 0)
                        ms.Write(buf, 0, count);
                } while (count != 0);

                ms.Flush();
                ms.Position = 0;

                return ms.ToArray();
            }
        }


        public static void ToXml(XmlNode parentnode, MailMessage mail)
        {
            // A null or blank subject or body becomes an empty element, which FromXml reads back
            // as an empty string, not null.
            XmlHelper.AppendChildNode(parentnode, "Subject", mail.Subject);
            XmlHelper.AppendChildNode(parentnode, "Body", mail.Body);
            // Written as True or False through the bool overload, which XmlHelper.IsTrue accepts
            // when the value is read back.
            XmlHelper.AppendChildNode(parentnode, "IsBodyHtml", mail.IsBodyHtml);
            // Written as the enum's number, so High becomes 2 and is read back through
            // GetSubNodeInteger.
            XmlHelper.AppendChildNode(parentnode, "Priority", ((int)mail.Priority).ToString());
            if (mail.From != null)
            {
                var node = XmlHelper.AppendChildNode(parentnode, "From", string.Empty);
                SetAddressAttribute(node, mail.From);
            }
            if (mail.Sender != null)
            {
                var node = XmlHelper.AppendChildNode(parentnode, "Sender", string.Empty);
                SetAddressAttribute(node, mail.Sender);
            }
            // Writes one element per address, in collection order. FromXml adds them back in
            // document order.
            foreach (var item in mail.To)
            {
                var node = XmlHelper.AppendChildNode(parentnode, "To", string.Empty);
                SetAddressAttribute(node, item);
            }
            foreach (var item in mail.Bcc)
            {
                var node = XmlHelper.AppendChildNode(parentnode, "Bcc", string.Empty);
                SetAddressAttribute(node, item);
            }
            foreach (var item in mail.CC)
            {
                var node = XmlHelper.AppendChildNode(parentnode, "CC", string.Empty);
                SetAddressAttribute(node, item);
            }

            foreach (var item in mail.Attachments)
            {
                var node = XmlHelper.AppendChildNode(parentnode, "Attachment", string.Empty);

                XmlHelper.AppendChildNode(node, "FileName", item.Name);
                XmlHelper.AppendChildNode(node, "MediaType", item.ContentType.MediaType);
                // The byte[] overload Base64-encodes the attachment bytes. An empty stream gives
                // an empty element.
                XmlHelper.AppendChildNode(node, "Content", ReadBytesFromStream(item.ContentStream));
            }


            // Only the linked resources are written; the view's own content is not stored.
            foreach (var item in mail.AlternateViews)
            {
                var node = XmlHelper.AppendChildNode(parentnode, "AlternateView", string.Empty);

                foreach (var l in item.LinkedResources)
                {
                    var lnode = XmlHelper.AppendChildNode(node, "LinkedResource", string.Empty);

                    XmlHelper.AppendChildNode(lnode, "ContentId", l.ContentId);
                    XmlHelper.AppendChildNode(lnode, "MediaType", l.ContentType.MediaType);
                    XmlHelper.AppendChildNode(lnode, "Content", ReadBytesFromStream(l.ContentStream));
                }
            }

        }
        public static XmlDocument ToXml(MailMessage mail)
        {
            XmlDocument doc = XmlHelper.CreateXmlDocument();
            ToXml(doc.DocumentElement, mail);
            return doc;
        }

        /// <summary>
        /// A missing or empty Content element makes GetSubNodeBuffer return null, and MemoryStream
        /// then throws ArgumentNullException.
        /// </summary>
        private static Attachment ToAttachment(XmlNode node)
        {
            string filename = XmlHelper.GetSubNodeInnerText(node, "FileName");
            string mediatype = XmlHelper.GetSubNodeInnerText(node, "MediaType");
            return new Attachment(new MemoryStream(XmlHelper.GetSubNodeBuffer(node, "Content")), filename, mediatype);
        }

        private static LinkedResource ToLinkedResource(XmlNode node)
        {
            MemoryStream ms = new MemoryStream(XmlHelper.GetSubNodeBuffer(node, "Content"));
            ms.Position = 0;
            string mediatype = XmlHelper.GetSubNodeInnerText(node, "MediaType");
            return new LinkedResource(ms, mediatype)
            {
                ContentId = XmlHelper.GetSubNodeInnerText(node, "ContentId")
            };
        }

        public static MailMessage FromXml(XmlNode node)
        {
            MailMessage message = new MailMessage();

            message.Subject = XmlHelper.GetSubNodeInnerText(node, "Subject");
            message.Body = XmlHelper.GetSubNodeInnerText(node, "Body");
            message.IsBodyHtml = XmlHelper.GetSubNodeBoolean(node, "IsBodyHtml");
            // A missing Priority element yields 0, which is MailPriority.Normal.
            message.Priority = (MailPriority)XmlHelper.GetSubNodeInteger(node, "Priority");
            // SelectSingleNode and SelectNodes take relative paths here, so only direct children
            // with these names are matched.
            var fromnode = node.SelectSingleNode("From");
            if (fromnode != null)
                message.From = ToMailAddress(fromnode);
            var sendernode = node.SelectSingleNode("Sender");
            if (sendernode != null)
                message.Sender = ToMailAddress(sendernode);
            foreach (XmlNode item in node.SelectNodes("To"))
            {
                message.To.Add(ToMailAddress(item));
            }
            foreach (XmlNode item in node.SelectNodes("Bcc"))
            {
                message.Bcc.Add(ToMailAddress(item));
            }
            foreach (XmlNode item in node.SelectNodes("CC"))
            {
                message.CC.Add(ToMailAddress(item));
            }
            foreach (XmlNode item in node.SelectNodes("Attachment"))
            {
                message.Attachments.Add(ToAttachment(item));
            }
            foreach (XmlNode item in node.SelectNodes("AlternateView"))
            {
                // Each stored view is recreated from message.Body as UTF-8 HTML, whatever the
                // original view held, and then given its stored linked resources.
                AlternateView htmlview = AlternateView.CreateAlternateViewFromString(message.Body, Encoding.UTF8, MediaTypeNames.Text.Html);
                foreach (XmlNode l in item.SelectNodes("LinkedResource"))
                {
                    htmlview.LinkedResources.Add(ToLinkedResource(l));
                }

                message.AlternateViews.Add(htmlview);
            }

            return message;
        }

        public static MailMessage FromXml(XmlDocument doc)
        {
            return FromXml(doc.DocumentElement);
        }

        /// <summary>
        /// DisplayName is written even when it is empty, so ToMailAddress can always find both
        /// attributes.
        /// </summary>
        private static void SetAddressAttribute(XmlNode node, MailAddress address)
        {
            XmlAttribute attr = node.OwnerDocument.CreateAttribute("Email");
            attr.Value = address.Address;
            node.Attributes.Append(attr);

            attr = node.OwnerDocument.CreateAttribute("DisplayName");
            attr.Value = address.DisplayName;
            node.Attributes.Append(attr);
        }

        /// <summary>
        /// If either attribute is missing, the indexer returns null and .Value throws
        /// NullReferenceException. An address that MailAddress cannot parse throws FormatException.
        /// </summary>
        private static MailAddress ToMailAddress(XmlNode node)
        {
            var emailaddress = node.Attributes["Email"].Value;
            var displayname = node.Attributes["DisplayName"].Value;
            return new MailAddress(emailaddress, displayname);
        }

        /// <summary>
        /// Blank from and to entries are skipped. toaddress is enumerated without a null check, so
        /// it must not be null.
        /// </summary>
        public static MailMessage CreateMailMessage(string subject, string body, bool isbodyhtml,
            string fromaddress, IEnumerable<string> toaddress,
            IEnumerable<Attachment> attachments,
            IEnumerable<LinkedResource> linkedresources)
        {
            MailMessage mailmsg = new MailMessage();
            mailmsg.Subject = subject;
            mailmsg.BodyEncoding = Encoding.UTF8;
            mailmsg.Body = body;
            mailmsg.IsBodyHtml = isbodyhtml;
            if (!string.IsNullOrWhiteSpace(fromaddress))
                mailmsg.From = new MailAddress(fromaddress);
            foreach (var item in toaddress)
            {
                if (!string.IsNullOrWhiteSpace(item))
                    mailmsg.To.Add(item);
            }
            if (attachments != null)
            {
                foreach (var item in attachments)
                {
                    mailmsg.Attachments.Add(item);
                }
            }
            // An HTML view of the body is added only when there is at least one linked resource.
            // The resources are added to the view after it has joined the message.
            if ((linkedresources != null) && (linkedresources.Count() > 0))
            {
                AlternateView htmlview = AlternateView.CreateAlternateViewFromString(mailmsg.Body, Encoding.UTF8, MediaTypeNames.Text.Html);
                mailmsg.AlternateViews.Add(htmlview);
                foreach (var item in linkedresources)
                {
                    htmlview.LinkedResources.Add(item);
                }
            }

            return mailmsg;
        }

        public static MailMessage CreateMailMessage(string subject, string body, bool isbodyhtml,
            string fromaddress, IEnumerable<string> toaddress,
            IEnumerable<KeyValuePair<string, byte[]>> attachments,
            IEnumerable<KeyValuePair<string, byte[]>> linkedresources)
        {
            List<Attachment> attachmentlist = new List<Attachment>();
            if (attachments != null)
                foreach (var item in attachments)
                {
                    // The byte array is wrapped, not copied, in a read-only stream. The key
                    // becomes the attachment name.
                    Attachment attachment = new Attachment(new MemoryStream(item.Value, false) { Position = 0 }, item.Key);
                    attachmentlist.Add(attachment);
                }

            List<LinkedResource> linkedresourcelist = new List<LinkedResource>();
            if (linkedresources != null)
                foreach (var item in linkedresources)
                {
                    // Every linked resource is labelled Image/jpeg whatever its bytes hold. Its
                    // key becomes the ContentId.
                    LinkedResource lr = new LinkedResource(new MemoryStream(item.Value, false) { Position = 0 }, "Image/jpeg");
                    lr.ContentId = item.Key;
                    linkedresourcelist.Add(lr);
                }

            return CreateMailMessage(subject, body, isbodyhtml, fromaddress, toaddress, attachmentlist, linkedresourcelist);
        }

    }
}
