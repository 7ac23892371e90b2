/*
 * Looks up and records street addresses for coordinates through an HTTP service. RegisterAddress
 * sends an AddressInfo in its text form under method "0". GetAddress sends "latitude,longitude"
 * under method "1" and rebuilds an AddressInfo from the reply. AddressInfo's ToString and
 * FromString define that text form, thirteen fields joined by 'ª', so both must keep the same
 * field order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Foresight.Service.Location
{
    public class LocationClient : ForesightServiceClientBase 
    {
        /// <summary>
        /// No application name is passed to the base client; only the service URL is set.
        /// </summary>
        public LocationClient(string url) : base(string.Empty, url) { }

        public void RegisterAddress(AddressInfo address)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(address.ToString());
            PostToServer("0", true, buffer);
        }

        public AddressInfo GetAddress(double latitude, double longitude)
        {
            // The coordinates are formatted with the invariant culture, so the ',' between them is
            // never also a decimal separator.
            byte[] buffer = Encoding.UTF8.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0},{1}", latitude, longitude));
            byte[] ret = PostToServer("1", false, buffer);
            // A reply of zero or one byte, or one that decodes to blank text, means no address is
            // known and gives null.
            if (ret == null || ret.Length <= 1)
                return null;
            string s = Encoding.UTF8.GetString(ret);
            if (string.IsNullOrWhiteSpace(s))
                return null;

            AddressInfo info = new AddressInfo();
            info.FromString(s);
            return info;
        }

        /// <summary>
        /// Every call goes to the single configured Url, with the method code carried in the
        /// X-InvokeMethod header.
        /// </summary>
        protected override byte[] PostToServer(string invokemethodname, bool isoneway, byte[] data)
        {
            KeyValuePair<string, string>[] addheaders = new KeyValuePair<string, string>[] { 
                new KeyValuePair<string, string>("X-InvokeMethod", invokemethodname)
            };
            return HttpHelper.PostToServerViaHttpWebRequest(this.Url, addheaders, data, false); 
        }
    }

    public class AddressInfo
    {
        public string Source { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Address { get; set; }
        public string LongLabel { get; set; }
        public string ShortLabel { get; set; }
        public string City { get; set; }
        public string Region { get; set; }
        public string RegionCode { get; set; }
        public string Postal { get; set; }
        public string CountryCode { get; set; }
        public string CountryName { get; set; }
        public string PlaceName { get; set; }

        private const char SPLITCHAR = 'ª';

        /// <summary>
        /// Expects at least thirteen 'ª'-separated parts in the order ToString writes them. A
        /// shorter string throws IndexOutOfRangeException, and a non-numeric coordinate throws
        /// FormatException. Text fields that were null when written come back as empty strings, not
        /// null.
        /// </summary>
        public void FromString(string s)
        {
            string[] buffers = s.Split(new char[] { SPLITCHAR });
            // The numbers are parsed with the invariant culture, as ToString writes them.
            Latitude = Convert.ToDouble(buffers[0], CultureInfo.InvariantCulture);
            Longitude = Convert.ToDouble(buffers[1], CultureInfo.InvariantCulture);
            Address = buffers[2];
            LongLabel = buffers[3];
            ShortLabel = buffers[4];
            City = buffers[5];
            Region = buffers[6];
            RegionCode = buffers[7];
            Postal = buffers[8];
            CountryCode = buffers[9];
            CountryName = buffers[10];
            PlaceName = buffers[11];
            Source = buffers[12];
        }

        public override string ToString()
        {
            // Writes latitude, longitude, then the eleven text fields with Source last, replacing
            // each null with an empty string so the field count stays at thirteen. For example, an
            // address with only the coordinates 1.5 and 2 set gives "1.5ª2" followed by eleven
            // more separators.
            StringBuilder sb = new StringBuilder();
            sb.Append(Latitude.ToString(CultureInfo.InvariantCulture));
            sb.Append(SPLITCHAR);
            sb.Append(Longitude.ToString(CultureInfo.InvariantCulture));
            sb.Append(SPLITCHAR);
            sb.Append(Address == null ? string.Empty : Address);
            sb.Append(SPLITCHAR);
            sb.Append(LongLabel == null ? string.Empty : LongLabel);
            sb.Append(SPLITCHAR);
            sb.Append(ShortLabel == null ? string.Empty : ShortLabel);
            sb.Append(SPLITCHAR);
            sb.Append(City == null ? string.Empty : City);
            sb.Append(SPLITCHAR);
            sb.Append(Region == null ? string.Empty : Region);
            sb.Append(SPLITCHAR);
            sb.Append(RegionCode == null ? string.Empty : RegionCode);
            sb.Append(SPLITCHAR);
            sb.Append(Postal == null ? string.Empty : Postal);
            sb.Append(SPLITCHAR);
            sb.Append(CountryCode == null ? string.Empty : CountryCode);
            sb.Append(SPLITCHAR);
            sb.Append(CountryName == null ? string.Empty : CountryName);
            sb.Append(SPLITCHAR);
            sb.Append(PlaceName == null ? string.Empty : PlaceName);
            sb.Append(SPLITCHAR);
            sb.Append(Source == null ? string.Empty : Source);
            return sb.ToString();
        }
    }
}
