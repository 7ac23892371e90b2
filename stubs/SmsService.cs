// Stand-in for the back-end services that the Foresight.Service clients call; not the real services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Foresight.Service.Mail;

namespace Foresight.Service.Stubs
{
    /// <summary>
    /// /sms/: sent messages are kept in memory, one per number, and found by source or by id.
    /// Provider numbers are read from sms-numbers.txt beside the program, in SMSPhoneNumber's
    /// text form.
    /// </summary>
    public class SmsService
    {
        public const string NUMBERS_FILE = "sms-numbers.txt";

        private readonly List<SMSMessage> _Messages = new List<SMSMessage>();

        public byte[] Invoke(string method, string appname, byte[] payload)
        {
            switch (method)
            {
                case "SendMessage":
                    return Encoding.UTF8.GetBytes(SendMessage(appname, XmlHelper.FromBuffer(payload).DocumentElement));
                case "GetMessagesBySource":
                    return Encoding.UTF8.GetBytes(GetMessagesBySource(XmlHelper.FromBuffer(payload).DocumentElement));
                case "GetMessageById":
                    return Encoding.UTF8.GetBytes(GetMessageById(BitConverter.ToInt64(payload, 0)));
                case "GetSMSProviderNumbers":
                    return Encoding.UTF8.GetBytes(GetSMSProviderNumbers(Encoding.UTF8.GetString(payload)));
                default:
                    throw new NotSupportedException("Unknown sms method: " + method);
            }
        }

        private string SendMessage(string appname, XmlNode root)
        {
            List<SMSSendResult> results = new List<SMSSendResult>();
            string text = ForesightServiceClientBase.FromBase64String(XmlHelper.GetSubNodeInnerText(root, "Message"));
            string[] numbers = XmlHelper.GetSubNodeInnerText(root, "PhoneNumber").Split(';');
            lock (_Messages)
            {
                foreach (string number in numbers)
                {
                    SMSMessage message = new SMSMessage()
                    {
                        Id = _Messages.Count + 1,
                        SentTime = DateTime.Now,
                        CustomerId = XmlHelper.GetSubNodeInnerText(root, "CustomerId"),
                        AppName = appname,
                        Source = XmlHelper.GetSubNodeInnerText(root, "Source"),
                        SourceId = XmlHelper.GetSubNodeInnerText(root, "SourceId"),
                        Sender = XmlHelper.GetSubNodeInnerText(root, "SenderId"),
                        PhoneNumber = number,
                        Message = text,
                        SendingNumber = XmlHelper.GetSubNodeInnerText(root, "SendingNumber")
                    };
                    _Messages.Add(message);
                    results.Add(new SMSSendResult()
                    {
                        Id = message.Id,
                        MessageId = message.Id.ToString(),
                        Status = "Sent",
                        PhoneNumber = number,
                        SendingNumber = message.SendingNumber
                    });
                }
            }
            return SMSSendResult.ToString(results);
        }

        private string GetMessagesBySource(XmlNode root)
        {
            string customerid = XmlHelper.GetSubNodeInnerText(root, "CustomerId");
            string source = XmlHelper.GetSubNodeInnerText(root, "Source");
            string sourceid = XmlHelper.GetSubNodeInnerText(root, "SourceId");
            lock (_Messages)
            {
                return SMSMessage.ConvertToString(_Messages.Where(m => m.CustomerId == customerid && m.Source == source && m.SourceId == sourceid));
            }
        }

        private string GetMessageById(long id)
        {
            lock (_Messages)
            {
                SMSMessage message = _Messages.FirstOrDefault(m => m.Id == id);
                return message == null ? string.Empty : message.ToString();
            }
        }

        private static string GetSMSProviderNumbers(string customerid)
        {
            List<SMSPhoneNumber> numbers = new List<SMSPhoneNumber>();
            SMSPhoneNumber.FromText(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, NUMBERS_FILE)), numbers);
            return SMSPhoneNumber.ToString(numbers.Where(n => n.CustomerId == customerid));
        }
    }
}
