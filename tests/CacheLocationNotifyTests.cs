using System;
using System.Globalization;
using System.IO;
using System.Net;
using Foresight.Service.Cache;
using Foresight.Service.Location;
using Foresight.Service.MobileNotify;
using Xunit;

namespace Foresight.Service.Tests
{
    [Collection("back end")]
    public class CacheLocationNotifyTests
    {
        private readonly BackEndFixture _BackEnd;

        public CacheLocationNotifyTests(BackEndFixture backend)
        {
            _BackEnd = backend;
        }

        [Fact]
        public void CacheKeepsValuesPerRegionUntilRemoved()
        {
            CacheClient cache = new CacheClient("orders", new[] { _BackEnd.Url("cache") });
            TimeSpan minute = TimeSpan.FromMinutes(1);
            cache.SetValue("k1", new byte[] { 1, 2, 3 }, minute);

            Assert.Equal(new byte[] { 1, 2, 3 }, cache.GetValue("k1"));
            Assert.Empty(new CacheClient("users", new[] { _BackEnd.Url("cache") }).GetValue("k1"));
            cache.Remove("k1");
            Assert.Empty(cache.GetValue("k1"));

            cache.SetValue("k2", new byte[] { 4 }, minute);
            cache.SetValue("k2", new byte[0], minute);
            Assert.Empty(cache.GetValue("k2"));
            cache.SetValue("k3", new byte[] { 5 }, minute);
            cache.SetValue("k3", new byte[] { 6 }, TimeSpan.FromSeconds(1));
            Assert.Empty(cache.GetValue("k3"));
        }

        [Fact]
        public void CacheFallsBackToAServerThatAnswers()
        {
            string dead = string.Format("http://127.0.0.1:{0}/cache/", BackEndFixture.FreePort());
            CacheClient cache = new CacheClient("fallback", new[] { dead, _BackEnd.Url("cache") });
            cache.SetValue("key", new byte[] { 7, 8 }, TimeSpan.FromMinutes(1));

            Assert.Equal(new byte[] { 7, 8 }, cache.GetValue("key"));
            Assert.Throws<WebException>(() => new CacheClient("fallback", new[] { dead, dead }).GetValue("key"));
        }

        [Fact]
        public void RegisteredAddressesAreFoundAtTheirPoints()
        {
            LocationClient client = new LocationClient(_BackEnd.Url("location"));
            AddressInfo home = new AddressInfo() { Latitude = 47.25, Longitude = -122.5, Address = "1 Main St", LongLabel = "1 Main St, Springfield", ShortLabel = "1 Main St", City = "Springfield", Region = "Washington", RegionCode = "WA", Postal = "98001", CountryCode = "US", CountryName = "United States", PlaceName = "Home", Source = "test" };
            AddressInfo office = new AddressInfo() { Latitude = 51.5, Longitude = 0.125, Address = "2 High St", City = "London", CountryCode = "GB", Source = "test" };
            client.RegisterAddress(home);
            client.RegisterAddress(office);

            Assert.Equal(home.ToString(), client.GetAddress(47.25, -122.5).ToString());
            AddressInfo found = client.GetAddress(51.5, 0.125);
            Assert.Equal("London", found.City);
            Assert.Equal(office.ToString(), found.ToString());
            Assert.Null(client.GetAddress(10, 10));

            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                client.RegisterAddress(new AddressInfo() { Latitude = 53.5, Longitude = 9.75, City = "Hamburg", Source = "test" });
                found = client.GetAddress(53.5, 9.75);
                Assert.Equal("Hamburg", found.City);
                Assert.Equal(53.5, found.Latitude);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AlertIsRecordedAndBlankTokenRefused()
        {
            MobileNotifyClient client = new MobileNotifyClient("pushapp", _BackEnd.Url("notify"));
            string id = client.SendAlert(MessagePlatform.Google, "device-1", "Order shipped", "On its way", 2);

            Assert.Contains(File.ReadAllLines(Path.Combine(_BackEnd.DataFolder, "notify.txt")),
                l => l.StartsWith(id + "\t") && l.Contains("Token=device-1") && l.Contains("Title=Order shipped") && l.Contains("Platform=1"));
            Exception e = Assert.Throws<Exception>(() => client.SendAlert(MessagePlatform.IOS, " ", "t", "b", 0));
            Assert.Equal("The device token is blank.", e.Message);
        }
    }
}
