// Stand-in for the back-end services that the Foresight.Service clients call; not the real services.
using System;
using System.Collections.Generic;
using System.Text;

namespace Foresight.Service.Stubs
{
    /// <summary>
    /// /cache/: values kept in memory per region until they expire. X-Method "0" gets, "1" sets and
    /// "2" removes.
    /// </summary>
    public class CacheService
    {
        private readonly Dictionary<(string Region, string Key), (byte[] Value, DateTime Expires)> _Values = new Dictionary<(string Region, string Key), (byte[] Value, DateTime Expires)>();

        public byte[] Invoke(string region, string method, byte[] payload)
        {
            lock (_Values)
            {
                switch (method)
                {
                    case "0":
                        (byte[] Value, DateTime Expires) item;
                        if (_Values.TryGetValue((region, Encoding.UTF8.GetString(payload)), out item) && item.Expires > DateTime.UtcNow)
                            return item.Value;
                        return new byte[0];
                    case "1":
                        Set(region, payload);
                        return new byte[0];
                    case "2":
                        _Values.Remove((region, Encoding.UTF8.GetString(payload)));
                        return new byte[0];
                    default:
                        throw new NotSupportedException("Unknown cache method: " + method);
                }
            }
        }

        /// <summary>
        /// Layout: 8 bytes of expiry ticks, 4 bytes of key length, the key, 4 bytes of value length,
        /// then the value.
        /// </summary>
        private void Set(string region, byte[] payload)
        {
            TimeSpan expire = TimeSpan.FromTicks(BitConverter.ToInt64(payload, 0));
            int keylength = BitConverter.ToInt32(payload, 8);
            string key = Encoding.UTF8.GetString(payload, 12, keylength);
            int valuelength = BitConverter.ToInt32(payload, 12 + keylength);
            byte[] value = new byte[valuelength];
            Buffer.BlockCopy(payload, 16 + keylength, value, 0, valuelength);
            _Values[(region, key)] = (value, DateTime.UtcNow + expire);
        }
    }
}
