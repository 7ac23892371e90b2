// Stand-in for the back-end services that the Foresight.Service clients call; not the real services.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Foresight.Service.Location;

namespace Foresight.Service.Stubs
{
    /// <summary>
    /// /location/: plain bodies. "0" keeps an address under its latitude and longitude; "1" answers
    /// the address kept for "latitude,longitude", or nothing.
    /// </summary>
    public class LocationService
    {
        private readonly Dictionary<(double Latitude, double Longitude), AddressInfo> _Addresses = new Dictionary<(double Latitude, double Longitude), AddressInfo>();

        public byte[] Invoke(string method, byte[] body)
        {
            string text = Encoding.UTF8.GetString(body);
            lock (_Addresses)
            {
                switch (method)
                {
                    case "0":
                        AddressInfo address = new AddressInfo();
                        address.FromString(text);
                        _Addresses[(address.Latitude, address.Longitude)] = address;
                        return new byte[0];
                    case "1":
                        string[] point = text.Split(',');
                        AddressInfo found;
                        if (_Addresses.TryGetValue((Convert.ToDouble(point[0], CultureInfo.InvariantCulture), Convert.ToDouble(point[1], CultureInfo.InvariantCulture)), out found))
                            return Encoding.UTF8.GetBytes(found.ToString());
                        return new byte[0];
                    default:
                        throw new NotSupportedException("Unknown location method: " + method);
                }
            }
        }
    }
}
