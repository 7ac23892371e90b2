/*
 * Stream helpers for the raw deflate format used on the wire and for draining a stream into a byte
 * array. HttpHelper and the client base use Compress and Decompress as a pair around each request
 * and response. Every read loop goes through a 2 MiB buffer and stops when Read reports zero
 * bytes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace Foresight.Service
{
    internal static class Helper
    {
        private const int BUFFER_SIZE = 1024 * 1024 * 2;

        public static byte[] Compress(byte[] data)
        {
            // Null and empty input are returned as they are, not turned into an empty deflate
            // stream.
            if (data == null || data.Length == 0)
                return data;
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true, and the deflate stream is closed before ToArray so its final
                // block is flushed into ms. Reading ms any earlier would give truncated output.
                using (var dds = new DeflateStream(ms, CompressionMode.Compress, true))
                {
                    dds.Write(data, 0, data.Length);
                    dds.Close();

                    var buffer = ms.ToArray();
                    ms.Close();
                    return buffer;
                }
            }
        }
        public static byte[] Decompress(Stream ms)
        {
            using (var stream = new DeflateStream(ms, CompressionMode.Decompress, true))
            {
                using (var os = new MemoryStream())
                {
                    var buf = new byte[BUFFER_SIZE];
                    int count = 0;
                    do
                    {
                        count = stream.Read(buf, 0, BUFFER_SIZE);
                        if (count != 0)
                            os.Write(buf, 0, count);
                    } while (count != 0);
                    // Closes the caller's stream, even though the deflate stream was told to leave
                    // it open.
                    ms.Close();

                    return os.ToArray();
                }
            }
        }

        public static byte[] ReadBytesFromStream(Stream stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[BUFFER_SIZE];
                int count = 0;
                do
                {
                    count = stream.Read(buf, 0, BUFFER_SIZE);
                    if (count != 0)
                        ms.Write(buf, 0, count);
                } while (count != 0);

                ms.Flush();
                ms.Position = 0;

                return ms.ToArray();
            }
        }


        /// <summary>
        /// Runs the same loop as ReadBytesFromStream but awaits each read. The copy into memory
        /// stays synchronous.
        /// </summary>
        public static async Task<byte[]> ReadBytesFromStreamAsync(Stream stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[BUFFER_SIZE];
                int count = 0;
                do
                {
                    count = await stream.ReadAsync(buf, 0, BUFFER_SIZE);
                    if (count != 0)
                        ms.Write(buf, 0, count);
                } while (count != 0);

                ms.Flush();
                ms.Position = 0;

                return ms.ToArray();
            }
        }


    }
}
