/*
 * Client for a text-message service, together with the text and XML formats its replies use.
 * SendMessage packs the request into XML, with the numbers joined by ';' and the message
 * Base64-encoded. It parses the XML reply into one SMSSendResult per child of the root element.
 * Queries for messages and provider numbers get back plain text in which '«' splits rows and 'ª'
 * splits fields. SMSMessage and SMSPhoneNumber both write and read that form, so any change to
 * field order must be made on both sides. Each request names its operation by the method string it
 * gives PostToServer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Foresight.Service.Mail
{
    public class SMSClient : ForesightServiceClientBase
    {
        public SMSClient(string appname, string url) : base(appname, url) { }

        /// <summary>
        /// The shorter overloads send an empty sending number, and this one also sends an empty
        /// media URL.
        /// </summary>
        public SMSSendResult[] SendMessage(string custid, string source, string sourceid, string[] phonenumbers, string message, string senderid)
        {
            return SendMessage(custid, source, sourceid, string.Empty, phonenumbers, message, senderid, string.Empty);
        }

        public SMSSendResult[] SendMessage(string custid, string source, string sourceid, string[] phonenumbers, string message, string senderid, string mediaurl)
        {
            return SendMessage(custid, source, sourceid, string.Empty, phonenumbers, message, senderid, mediaurl);
        }

        public SMSSendResult[] SendMessage(string custid, string source, string sourceid, string sendingnumber, string[] phonenumbers, string message, string senderid, string mediaurl)
        {
            // Numbers are joined with ';' into one element, so {"111","222"} becomes "111;222". A
            // null array makes string.Join throw ArgumentNullException.
            string ph = string.Join(";", phonenumbers);
            XmlDocument xmldoc = XmlHelper.CreateXmlDocument();
            XmlHelper.AppendChildNode(xmldoc.DocumentElement, "CustomerId", custid);
            XmlHelper.AppendChildNode(xmldoc.DocumentElement, "Source", source);
            XmlHelper.AppendChildNode(xmldoc.DocumentElement, "SourceId", sourceid);
            XmlHelper.AppendChildNode(xmldoc.DocumentElement, "PhoneNumber", ph);
            XmlHelper.AppendChildNode(xmldoc.DocumentElement, "Message", ToBase64String(message));
            XmlHelper.AppendChildNode(xmldoc.DocumentElement, "SenderId", senderid);
            XmlHelper.AppendChildNode(xmldoc.DocumentElement, "SendingNumber", sendingnumber);
            XmlHelper.AppendChildNode(xmldoc.DocumentElement, "MediaUrl", mediaurl);

            byte[] buffer = XmlHelper.ToBuffer(xmldoc);
            byte[] ret = PostToServer("SendMessage", false, buffer);
            // The reply must be well-formed XML, because LoadXml throws otherwise.
            return SMSSendResult.FromXml(Encoding.UTF8.GetString(ret));
        }

        public SMSMessage[] GetMessagesBySource(string custid, string source, string sourceid)
        {
            XmlDocument xmldoc = XmlHelper.CreateXmlDocument();
            XmlHelper.AppendChildNode(xmldoc.DocumentElement, "CustomerId", custid);
            XmlHelper.AppendChildNode(xmldoc.DocumentElement, "Source", source);
            XmlHelper.AppendChildNode(xmldoc.DocumentElement, "SourceId", sourceid);

            byte[] buffer = XmlHelper.ToBuffer(xmldoc);
            byte[] ret = PostToServer("GetMessagesBySource", false, buffer);

            string retstr = Encoding.UTF8.GetString(ret);
            // Blank reply text means there are no messages and gives an empty array, not null.
            if (string.IsNullOrWhiteSpace(retstr))
                return new SMSMessage[0];

            List<SMSMessage> messages = new List<SMSMessage>();
            SMSMessage.LoadFromString(retstr, messages);
            return messages.ToArray();
        }

        public SMSMessage GetMessageById(long msgid)
        {
            // The id is sent as its 8 raw bytes in the machine's byte order, not as text.
            byte[] buffer = BitConverter.GetBytes(msgid);
            byte[] ret = PostToServer("GetMessageById", false, buffer);

            string retstr = Encoding.UTF8.GetString(ret);
            // A blank reply gives null, meaning no message has that id.
            if (string.IsNullOrWhiteSpace(retstr))
                return null;

            SMSMessage message = new SMSMessage();
            message.FromText(retstr);
            return message;
        }

        public SMSPhoneNumber[] GetSMSProviderNumbers(string custid)
        {
            byte[] ret = PostToServer("GetSMSProviderNumbers", false, Encoding.UTF8.GetBytes(custid));

            string retstr = Encoding.UTF8.GetString(ret);
            // As with messages, a blank reply gives an empty array rather than null.
            if (string.IsNullOrWhiteSpace(retstr))
                return new SMSPhoneNumber[0];

            List<SMSPhoneNumber> numbers = new List<SMSPhoneNumber>();
            SMSPhoneNumber.FromText(retstr, numbers);
            return numbers.ToArray();
        }
    }

    public class SMSMessage
    {
        public long Id { get; set; }
        public DateTime SentTime { get; set; }
        public string CustomerId { get; set; }
        public string AppName { get; set; }
        public string Source { get; set; }
        public string SourceId { get; set; }
        public string Sender { get; set; }
        public string PhoneNumber { get; set; }
        public string Message { get; set; }
        public bool IsReply { get; set; }
        public int Status { get; set; }

        public string SendingNumber { get; set; }

        /// <summary>
        /// SPLITCHAR separates fields within one message and SP_ROW separates messages in a list;
        /// ToString, FromText, ConvertToString and LoadFromString all rely on these two characters.
        /// </summary>
        private const char SPLITCHAR = 'ª';
        private const char SP_ROW = '«';

        /// <summary>
        /// Puts SP_ROW between messages but not before the first one, so an empty sequence gives an
        /// empty string.
        /// </summary>
        public static string ConvertToString(IEnumerable<SMSMessage> messages)
        {
            StringBuilder sb = new StringBuilder();
            foreach (SMSMessage msg in messages)
            {
                if (sb.Length > 0)
                    sb.Append(SP_ROW);
                sb.Append(msg.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Appends to the caller's list rather than replacing it. Blank rows, such as the one left
        /// by a trailing separator, are skipped.
        /// </summary>
        public static void LoadFromString(string text, List<SMSMessage> ls)
        {
            string[] buffers = text.Split(new char[] { SP_ROW });
            foreach (string buffer in buffers)
            {
                if (string.IsNullOrWhiteSpace(buffer) == false)
                {
                    SMSMessage message = new SMSMessage();
                    message.FromText(buffer);
                    ls.Add(message);
                }
            }
        }

        /// <summary>
        /// Writes twelve fields: Id, the SentTime ticks, the text fields, IsReply as 1 or 0, Status
        /// and SendingNumber. Id is written bare and every later field goes through Append, which
        /// puts the separator first, so no separator trails the row.
        /// </summary>
        public override string ToString()
        {
            StringBuilder retval = new StringBuilder();
            retval.Append(Id);
            Append(retval, SPLITCHAR, SentTime.Ticks.ToString());
            Append(retval, SPLITCHAR, CustomerId);
            Append(retval, SPLITCHAR, AppName);
            Append(retval, SPLITCHAR, Source);
            Append(retval, SPLITCHAR, SourceId);
            Append(retval, SPLITCHAR, Sender);
            Append(retval, SPLITCHAR, PhoneNumber);
            Append(retval, SPLITCHAR, Message);
            Append(retval, SPLITCHAR, IsReply ? "1" : "0");
            Append(retval, SPLITCHAR, Status.ToString());
            Append(retval, SPLITCHAR, SendingNumber);
            return retval.ToString();
        }

        private static void Append(StringBuilder sb, char splitchar, string s)
        {
            sb.Append(splitchar);
            sb.Append(s == null ? string.Empty : s);
        }

        /// <summary>
        /// Needs at least ten fields. Status and SendingNumber are read only when present, so a
        /// ten-field row parses and leaves those two properties unchanged. IsReply is true only for
        /// the exact text "1". The numeric fields go through Convert and throw FormatException on
        /// text that is not a number.
        /// </summary>
        public void FromText(string s)
        {
            string[] buffers = s.Split(new char[] { SPLITCHAR });
            Id = Convert.ToInt64(buffers[0]);
            SentTime = new DateTime(Convert.ToInt64(buffers[1]));
            CustomerId = buffers[2];
            AppName = buffers[3];
            Source = buffers[4];
            SourceId = buffers[5];
            Sender = buffers[6];
            PhoneNumber = buffers[7];
            Message = buffers[8];
            IsReply = buffers[9] == "1";
            if (buffers.Length > 10)
                Status = Convert.ToInt32(buffers[10]);
            if (buffers.Length > 11)
                SendingNumber = buffers[11];
        }
    }

    public class SMSSendResult
    {
        public long Id { get; set; }
        public string MessageId { get; set; }
        public string Status { get; set; }
        public string Description { get; set; }
        public string PhoneNumber { get; set; }

        public string SendingNumber { get; set; }

        /// <summary>
        /// Treats each child node of the root element as one result and returns the results in
        /// document order.
        /// </summary>
        public static SMSSendResult[] FromXml(string xml)
        {
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(xml);

            List<SMSSendResult> ret = new List<SMSSendResult>();
            foreach (XmlNode node in xmldoc.DocumentElement.ChildNodes)
            {
                SMSSendResult res = new SMSSendResult();
                res.FromXml(node);
                ret.Add(res);
            }
            return ret.ToArray();
        }

        /// <summary>
        /// The inverse of FromXml: it writes one Result element per item under the root that
        /// CreateXmlDocument creates and returns the document's markup.
        /// </summary>
        public static string ToString(IEnumerable<SMSSendResult> results)
        {
            XmlDocument xmldoc = XmlHelper.CreateXmlDocument();
            foreach (SMSSendResult res in results)
            {
                XmlNode node = XmlHelper.AppendChildNode(xmldoc.DocumentElement, "Result", string.Empty);
                res.ToXml(node);
            }
            return xmldoc.InnerXml;
        }

        /// <summary>
        /// Element names are matched without regard to case. Unknown elements are ignored, and a
        /// missing element leaves its property at its current value. A non-numeric Id throws
        /// FormatException.
        /// </summary>
        public void FromXml(XmlNode node)
        {
            foreach (XmlNode ch in node.ChildNodes)
            {
                if (string.Compare(ch.Name, "Id", true) == 0)
                {
                    this.Id = Convert.ToInt64(ch.InnerText);
                }
                else if (string.Compare(ch.Name, "MessageId", true) == 0)
                {
                    this.MessageId = ch.InnerText;
                }
                else if (string.Compare(ch.Name, "Status", true) == 0)
                {
                    this.Status = ch.InnerText;
                }
                else if (string.Compare(ch.Name, "Description", true) == 0)
                {
                    this.Description = ch.InnerText;
                }
                else if (string.Compare(ch.Name, "PhoneNumber", true) == 0)
                {
                    this.PhoneNumber = ch.InnerText;
                }
                else if (string.Compare(ch.Name, "SendingNumber", true) == 0)
                {
                    this.SendingNumber = ch.InnerText;
                }
            }
        }

        public void ToXml(XmlNode node)
        {
            XmlHelper.AppendChildNode(node, "Id", this.Id.ToString());
            XmlHelper.AppendChildNode(node, "MessageId", this.MessageId);
            XmlHelper.AppendChildNode(node, "Status", this.Status);
            XmlHelper.AppendChildNode(node, "Description", this.Description);
            XmlHelper.AppendChildNode(node, "PhoneNumber", this.PhoneNumber);
            XmlHelper.AppendChildNode(node, "SendingNumber", this.SendingNumber);
        }
    }

    public class SMSPhoneNumber
    {
        /// <summary>
        /// SPLIT_COL separates columns and SPLIT_ROW separates numbers; these are the same
        /// characters SMSMessage uses.
        /// </summary>
        private const char SPLIT_COL = 'ª';
        private const char SPLIT_ROW = '«';

        public string CustomerId { get; set; }
        public string PhoneNumber { get; set; }
        public string Source { get; set; }
        public bool Enabled { get; set; }

        /// <summary>
        /// Puts SPLIT_ROW between numbers, so an empty sequence gives an empty string.
        /// </summary>
        public static string ToString(IEnumerable<SMSPhoneNumber> numbers)
        {
            StringBuilder sb = new StringBuilder();
            foreach (SMSPhoneNumber number in numbers)
            {
                if (sb.Length > 0)
                    sb.Append(SPLIT_ROW);
                sb.Append(number.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Appends to the given list and skips blank rows.
        /// </summary>
        public static void FromText(string s, List<SMSPhoneNumber> numbers)
        {
            string[] buffers = s.Split(new char[] { SPLIT_ROW });
            foreach (string buffer in buffers)
            {
                if (string.IsNullOrWhiteSpace(buffer))
                    continue;
                SMSPhoneNumber number = new SMSPhoneNumber();
                number.FromText(buffer);
                numbers.Add(number);
            }
        }

        /// <summary>
        /// Needs four columns in the order ToString writes them. Enabled is true only for the exact
        /// text "1".
        /// </summary>
        public void FromText(string s)
        {
            string[] buffers = s.Split(new char[] { SPLIT_COL });
            CustomerId = buffers[0];
            PhoneNumber = buffers[1];
            Source = buffers[2];
            Enabled = (buffers[3] == "1");
        }

        /// <summary>
        /// Null strings become empty columns. For example, a number with only PhoneNumber "555" set
        /// and Enabled false gives "ª555ªª0".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(CustomerId == null ? string.Empty : CustomerId);
            sb.Append(SPLIT_COL);
            sb.Append(PhoneNumber == null ? string.Empty : PhoneNumber);
            sb.Append(SPLIT_COL);
            sb.Append(Source == null ? string.Empty : Source);
            sb.Append(SPLIT_COL);
            sb.Append(Enabled ? "1" : "0");
            return sb.ToString();
        }
    }
}
