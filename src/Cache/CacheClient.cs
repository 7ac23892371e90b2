/*
 * Stores, reads and removes byte values by string key on a set of cache servers over HTTP, tagging
 * every request with the client's region and a numeric method code. The public methods turn their
 * arguments into a payload. PostToServer compresses that payload once and, when several servers
 * are configured, tries them one at a time in a fresh random order until one answers, so load
 * spreads and a failing server is passed over.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Foresight.Service.Cache
{
    public class CacheClient
    {
        public int Timeout { get; set; } = 100;
        public string Region { get; private set; } = string.Empty;
        public string[] ServerAddresses { get; private set; }

        public CacheClient(string region, string[] servers)
        {
            Region = region;
            ServerAddresses = servers;
        }

        /// <summary>
        /// Returns the indices 0..n-1 in random order by pairing each index with a random number
        /// and sorting the pairs, first by the random value and then by index on ties. For example,
        /// pairs (812,0), (95,1), (400,2) sort to give the order 1, 2, 0.
        /// </summary>
        private int[] GetServerAddressIndices()
        {
            int[] ret = new int[this.ServerAddresses.Length];
            Random random = new Random();
            List<(int,int)> tl = new List<(int, int)>();
            for(int i = 0; i < ret.Length; i++)
            {
                tl.Add((random.Next(), i));
            }
            tl.Sort();
            for(int i = 0; i < tl.Count; i++)
            {
                ret[i] = tl[i].Item2;
            }
            return ret;
        }

        protected byte[] PostToServer(int method, byte[] data)
        {
            byte[] cdata = Helper.Compress(data);
            // With a single server there is no failover, so that server's exception reaches the
            // caller directly.
            if (this.ServerAddresses.Length == 1)
                return PostToServer(method, this.ServerAddresses[0], cdata);

            // Holds the most recent failure; if every server throws, the last exception is the one
            // rethrown.
            Exception exception = null;
            int[] idxs = GetServerAddressIndices();
            for (int i = 0; i < idxs.Length; i++)
            {
                try
                {
                    return PostToServer(method, this.ServerAddresses[idxs[i]], cdata);
                }
                catch (Exception e)
                {
                    exception = e;
                }
            }
            throw exception;
        }

        /// <summary>
        /// Sends the region and the method code as the X-Region and X-Method headers, along with
        /// the already compressed body.
        /// </summary>
        private byte[] PostToServer(int method, string url, byte[] buffer)
        {
            KeyValuePair<string, string>[] addheaders = new KeyValuePair<string, string>[] {
                new KeyValuePair<string, string>("X-Region", Region),
                new KeyValuePair<string, string>("X-Method", method.ToString())
            };
            return HttpHelper.PostToServerViaHttpWebRequest(url, addheaders, buffer, true); 
        }

        public byte[] GetValue(string key)
        {
            // A null, empty or blank key gives null without contacting any server.
            if (string.IsNullOrWhiteSpace(key))
                return null;
            return PostToServer(0, Encoding.UTF8.GetBytes(key));
        }

        public void SetValue(string key, byte[] buffer, TimeSpan expire)
        {
            if (string.IsNullOrWhiteSpace(key))
                return; 
            // A missing or empty value, or a lifetime of one second or less, deletes the key
            // instead of storing it.
            if(buffer == null || buffer.Length == 0 || expire.TotalSeconds <= 1)
            {
                Remove(key);
                return;
            }

            byte[] keybuffer = Encoding.UTF8.GetBytes(key);
            byte[] timeoutbuffer = BitConverter.GetBytes(expire.Ticks);
            // Layout is 8 bytes of expiry ticks, a 4-byte key length, the key bytes, a 4-byte
            // value length, then the value bytes, with integers in the machine's byte order. A
            // 2-byte key with a 10-byte value gives 16 + 2 + 10 = 28 bytes, with the value
            // starting at offset 18.
            byte[] data = new byte[16 + keybuffer.Length + buffer.Length];
            int idx = 0;
            Buffer.BlockCopy(timeoutbuffer, 0, data, idx, 8);
            idx += 8;
            Buffer.BlockCopy(BitConverter.GetBytes(keybuffer.Length), 0, data, idx, 4);
            idx += 4;
            Buffer.BlockCopy(keybuffer, 0, data, idx, keybuffer.Length);
            idx += keybuffer.Length;
            Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, data, idx, 4);
            idx += 4;
            Buffer.BlockCopy(buffer, 0, data, idx, buffer.Length);
            PostToServer(1, data);
        }

        public void Remove(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return;
            PostToServer(2, Encoding.UTF8.GetBytes(key));
        }
    }
}
