/*
 * Runs the log, lock, mail, SMS and short-URL clients against a back end supplied by
 * BackEndFixture. Each client is built from an application name and the fixture's URL for one
 * service. The results are checked in two ways: through the clients' own read calls, or through
 * files the back end writes under the fixture's DataFolder. Log posts arrive asynchronously, so
 * WaitForLines polls the log file until enough lines appear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading;
using Foresight.Service.Log;
using Foresight.Service.Mail;
using Xunit;

namespace Foresight.Service.Tests
{
    /// <summary>
    /// All classes in the "back end" collection share one BackEndFixture instance, and xUnit does
    /// not run them in parallel with each other.
    /// </summary>
    [Collection("back end")]
    public class MessagingTests
    {
        private readonly BackEndFixture _BackEnd;

        public MessagingTests(BackEndFixture backend)
        {
            _BackEnd = backend;
        }

        [Fact]
        public void EachLogKindArrivesWithItsMethodAndFields()
        {
            LogClient client = new LogClient("logapp", _BackEnd.Url("log"));
            DateTime time = new DateTime(2024, 5, 6, 7, 8, 9);
            client.WriteLog("host1", "cust1", "cat", "Error", "src", "first", "detail", "ext");
            client.WriteLog("cust2", "cat", "Info", "src", "second", "detail", "ext");
            client.WriteServiceInvokeLog("10.0.0.9", "/svc/call", time, "Call", "sess1", 1.5, "invoked", "detail");
            client.WriteApiFileProcessLog("cust3", time, "upload", "/files/a.csv", "done", 2.5, "detail");
            client.WriteExecutionLog("cust4", "cat", "Runner", "src", time, 3.5, "ok", "detail");

            // Five calls were made, so the test waits for five lines. Each line starts with a
            // numeric log kind and the application name, followed by tab-separated Key=Value
            // fields.
            string[] lines = WaitForLines(Path.Combine(_BackEnd.DataFolder, "log.txt"), 5);
            Assert.Contains(lines, l => l.StartsWith("0\tlogapp\tHost=host1\tCustomerId=cust1") && l.Contains("Message=first"));
            Assert.Contains(lines, l => l.StartsWith("0\tlogapp\tHost=" + ForesightServiceClientBase.HOSTNAME + "\tCustomerId=cust2"));
            // The request time is logged as DateTime ticks, not as formatted text.
            Assert.Contains(lines, l => l.StartsWith("1\tlogapp") && l.Contains("Url=/svc/call") && l.Contains("RequestTime=" + time.Ticks));
            Assert.Contains(lines, l => l.StartsWith("2\tlogapp") && l.Contains("Api=upload") && l.Contains("FilePath=/files/a.csv"));
            Assert.Contains(lines, l => l.StartsWith("5\tlogapp") && l.Contains("ServiceName=Runner") && l.Contains("Result=ok"));
        }

        /// <summary>
        /// Polls at most 300 times, 100 ms apart, so about 30 seconds. On timeout it returns
        /// whatever lines it last read, and the caller's assertions then fail instead of this
        /// helper throwing.
        /// </summary>
        private static string[] WaitForLines(string path, int count)
        {
            string[] lines = new string[0];
            // The client posts on the thread pool, which grows slowly while its calls block.
            for (int i = 0; i < 300 && lines.Length < count; i++)
            {
                Thread.Sleep(100);
                if (File.Exists(path))
                    lines = File.ReadAllLines(path);
            }
            return lines;
        }

        [Fact]
        public void HeldResourceIsRefusedUntilReleased()
        {
            LogClient client = new LogClient("lockapp", _BackEnd.Url("log"));
            // A lock on "order-42" is held while the second request for the same resource is made.
            string lockid = client.GetResourceLock("order-42", 60);

            // The refusal comes as a plain Exception with a fixed message, so the test checks the
            // message text.
            Exception e = Assert.Throws<Exception>(() => client.GetResourceLock("order-42", 60));
            Assert.Equal("Failed to get resource lock.", e.Message);
            // Once the lock is released the resource can be locked again, and the new lock gets a
            // different id.
            client.ReleaseLock(lockid);
            Assert.NotEqual(lockid, client.GetResourceLock("order-42", 60));
        }

        [Fact]
        public void MailSurvivesItsXmlForm()
        {
            // The whitespace-only recipient is expected to be dropped, leaving two addresses. The
            // "logo" resource matches the cid reference in the HTML body.
            MailMessage mail = MailMessageHelper.CreateMailMessage("Hello", "<img src=\"cid:logo\"/>", true, "from@example.com",
                new[] { "a@example.com", " ", "b@example.com" },
                new[] { new KeyValuePair<string, byte[]>("report.txt", new byte[] { 1, 2, 3 }) },
                new[] { new KeyValuePair<string, byte[]>("logo", new byte[] { 9, 8 }) });

            // The mail passes through every stage the helpers offer: XML, bytes, XML again, and
            // back to a MailMessage.
            MailMessage back = MailMessageHelper.FromXml(XmlHelper.FromBuffer(XmlHelper.ToBuffer(MailMessageHelper.ToXml(mail))));

            Assert.Equal("Hello", back.Subject);
            Assert.Equal("<img src=\"cid:logo\"/>", back.Body);
            Assert.True(back.IsBodyHtml);
            Assert.Equal("from@example.com", back.From.Address);
            Assert.Equal(new[] { "a@example.com", "b@example.com" }, back.To.Select(a => a.Address));
            Assert.Equal("report.txt", back.Attachments.Single().Name);
            Assert.Equal(new byte[] { 1, 2, 3 }, MailMessageHelper.ReadBytesFromStream(back.Attachments.Single().ContentStream));
            Assert.Equal("logo", back.AlternateViews.Single().LinkedResources.Single().ContentId);
        }

        [Fact]
        public void SentMailsAreDeliveredWithIdsCountingUp()
        {
            MailSender sender = new MailSender("mailapp", _BackEnd.Url("mail"));
            // Two SendMail overloads are used, and the second returned id must be exactly one more
            // than the first. Each sent mail lands as an .eml file in the back end's mail folder.
            long first = sender.SendMail("cust", "cat", new[] { "one@example.com" }, "First subject", "body", false);
            long second = sender.SendMail("cust", "cat", "src", "7", new[] { new MailAddress("two@example.com") }, "Second subject", "body", false);

            Assert.Equal(first + 1, second);
            string[] files = Directory.GetFiles(Path.Combine(_BackEnd.DataFolder, "mail"), "*.eml").Select(File.ReadAllText).ToArray();
            Assert.Contains(files, f => f.Contains("Subject: First subject") && f.Contains("To: one@example.com"));
            Assert.Contains(files, f => f.Contains("Subject: Second subject") && f.Contains("To: two@example.com"));
            // An empty recipient list is refused by the back end, which reaches the caller as a
            // WebException.
            Assert.Throws<WebException>(() => sender.SendMail("cust", "cat", new string[0], "Nobody", "body", false));
        }

        [Fact]
        public void SentMessagesAreFoundBySourceAndId()
        {
            SMSClient client = new SMSClient("smsapp", _BackEnd.Url("sms"));
            // One result comes back per phone number, in the order the numbers were given.
            SMSSendResult[] results = client.SendMessage("cust", "order", "sms-1", new[] { "111", "222" }, "Héllo there", "shop");

            Assert.Equal(new[] { "111", "222" }, results.Select(r => r.PhoneNumber));
            // Messages are looked up by customer, source type and source id. A source id that
            // matches nothing gives an empty array.
            SMSMessage[] messages = client.GetMessagesBySource("cust", "order", "sms-1");
            Assert.Equal(new[] { "111", "222" }, messages.Select(m => m.PhoneNumber));
            Assert.All(messages, m => Assert.Equal("Héllo there", m.Message));
            Assert.All(messages, m => Assert.Equal("smsapp", m.AppName));
            Assert.Empty(client.GetMessagesBySource("cust", "order", "other"));

            SMSMessage one = client.GetMessageById(results[1].Id);
            Assert.Equal("222", one.PhoneNumber);
            Assert.Equal("shop", one.Sender);
            // An id that matches no message gives null, not an exception.
            Assert.Null(client.GetMessageById(long.MaxValue));
        }

        [Fact]
        public void ProviderNumbersComeFromTheDataFile()
        {
            SMSClient client = new SMSClient("smsapp", _BackEnd.Url("sms"));
            // The numbers for "C100" come back in file order with their enabled flags. An unknown
            // customer gives an empty array.
            SMSPhoneNumber[] numbers = client.GetSMSProviderNumbers("C100");

            Assert.Equal(new[] { "+15550100", "+15550101" }, numbers.Select(n => n.PhoneNumber));
            Assert.Equal(new[] { true, false }, numbers.Select(n => n.Enabled));
            Assert.Empty(client.GetSMSProviderNumbers("nobody"));
        }

        [Fact]
        public void ShortUrlResolvesToItsDestination()
        {
            ShortUrlClient client = new ShortUrlClient("urlapp", _BackEnd.Url("shorturl"));
            string id = client.CreateShortUrl("cust", "src", "https://example.com/a?b=1", 60, "me");

            Assert.Equal("https://example.com/a?b=1", client.GetDestinationUrl(id, "client.example"));
            // An unknown id gives the empty string instead of null.
            Assert.Equal(string.Empty, client.GetDestinationUrl("unknown", "client.example"));
        }
    }
}
