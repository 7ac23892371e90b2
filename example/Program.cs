using System;
using System.Text;
using Foresight.Service.Cache;
using Foresight.Service.Location;
using Foresight.Service.Log;
using Foresight.Service.Mail;
using Foresight.Service.MobileNotify;

namespace Foresight.Service.Example
{
    /// <summary>
    /// Does each client's main job once against the back end whose base URL is the argument
    /// (default http://127.0.0.1:5080/), and prints each result.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string baseurl = args.Length > 0 ? args[0].TrimEnd('/') + "/" : "http://127.0.0.1:5080/";

            LogClient log = new LogClient("example", baseurl + "log/");
            log.WriteLog("cust1", "orders", "Info", "example", "Order placed", "order 1001", null);
            Console.WriteLine("Log entry written (sent in the background)");
            string lockid = log.GetResourceLock("order-1001", 30);
            Console.WriteLine("Lock taken: " + lockid);
            log.ReleaseLock(lockid);
            Console.WriteLine("Lock released");

            MailSender mail = new MailSender("example", baseurl + "mail/");
            long mailid = mail.SendMail("cust1", "orders", new[] { "buyer@example.com" }, "Your order", "Thank you for your order.", false);
            Console.WriteLine("Mail sent, id " + mailid);

            SMSClient sms = new SMSClient("example", baseurl + "sms/");
            SMSSendResult[] results = sms.SendMessage("cust1", "order", "1001", new[] { "+15550123" }, "Your order has shipped.", "shop");
            Console.WriteLine("SMS sent to " + results[0].PhoneNumber + ", id " + results[0].Id);
            foreach (SMSMessage message in sms.GetMessagesBySource("cust1", "order", "1001"))
                Console.WriteLine("SMS read back: " + message.PhoneNumber + " \"" + message.Message + "\"");

            ShortUrlClient shorturl = new ShortUrlClient("example", baseurl + "shorturl/");
            string shortid = shorturl.CreateShortUrl("cust1", "order", "https://example.com/orders/1001", 3600, "example");
            Console.WriteLine("Short URL " + shortid + " resolves to " + shorturl.GetDestinationUrl(shortid, "localhost"));

            CacheClient cache = new CacheClient("example", new[] { baseurl + "cache/" });
            cache.SetValue("order-1001", Encoding.UTF8.GetBytes("shipped"), TimeSpan.FromMinutes(5));
            Console.WriteLine("Cache value: " + Encoding.UTF8.GetString(cache.GetValue("order-1001")));

            LocationClient location = new LocationClient(baseurl + "location/");
            location.RegisterAddress(new AddressInfo() { Latitude = 40.75, Longitude = -73.5, Address = "1 Example Ave", City = "New York", CountryCode = "US", Source = "example" });
            AddressInfo address = location.GetAddress(40.75, -73.5);
            Console.WriteLine("Address at 40.75,-73.5: " + address.Address + ", " + address.City);

            MobileNotifyClient notify = new MobileNotifyClient("example", baseurl + "notify/");
            Console.WriteLine("Push alert sent, id " + notify.SendAlert(MessagePlatform.Google, "device-token-1", "Order shipped", "Your order is on its way.", 1));
        }
    }
}
