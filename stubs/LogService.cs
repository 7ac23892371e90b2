// Stand-in for the back-end services that the Foresight.Service clients call; not the real services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Foresight.Service.Stubs
{
    /// <summary>
    /// /log/: methods "0", "1", "2" and "5" append one entry a line to log.txt in the data folder;
    /// "3" grants a resource lock and "4" releases it. Locks are held in memory until they expire.
    /// </summary>
    public class LogService
    {
        private readonly string _LogFile;
        private readonly Dictionary<string, (string Id, DateTime Expires)> _Locks = new Dictionary<string, (string Id, DateTime Expires)>();

        public LogService(string datafolder)
        {
            _LogFile = Path.Combine(datafolder, "log.txt");
        }

        public byte[] Invoke(string method, string appname, byte[] payload)
        {
            switch (method)
            {
                case "0":
                case "1":
                case "2":
                case "5":
                    WriteEntry(method, appname, XmlHelper.FromBuffer(payload));
                    return new byte[0];
                case "3":
                    return GetLock(Encoding.UTF8.GetString(payload));
                case "4":
                    ReleaseLock(Encoding.UTF8.GetString(payload));
                    return new byte[0];
                default:
                    throw new NotSupportedException("Unknown log method: " + method);
            }
        }

        /// <summary>
        /// One line: the method, the app name, then the entry's fields.
        /// </summary>
        private void WriteEntry(string method, string appname, XmlDocument doc)
        {
            string line = method + "\t" + appname + FormatFields(doc.DocumentElement) + Environment.NewLine;
            lock (_Locks)
            {
                File.AppendAllText(_LogFile, line);
            }
        }

        /// <summary>
        /// A tab, then Name=Value, for each child element. Line breaks inside a value are written as
        /// \r and \n, so a record stays on one line.
        /// </summary>
        public static string FormatFields(XmlNode root)
        {
            StringBuilder sb = new StringBuilder();
            foreach (XmlNode node in root.ChildNodes)
            {
                sb.Append('\t').Append(node.Name).Append('=');
                sb.Append(node.InnerText.Replace("\r", "\\r").Replace("\n", "\\n"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The command is "&lt;Base64 of the resource id&gt; &lt;seconds&gt;". An empty reply means the
        /// resource is held by an unexpired lock.
        /// </summary>
        private byte[] GetLock(string command)
        {
            string[] parts = command.Split(' ');
            string resourceid = ForesightServiceClientBase.FromBase64String(parts[0]);
            int seconds = Convert.ToInt32(parts[1]);
            lock (_Locks)
            {
                (string Id, DateTime Expires) held;
                if (_Locks.TryGetValue(resourceid, out held) && held.Expires > DateTime.UtcNow)
                    return new byte[0];

                string lockid = Guid.NewGuid().ToString("N");
                _Locks[resourceid] = (lockid, DateTime.UtcNow.AddSeconds(seconds));
                return Encoding.UTF8.GetBytes(lockid);
            }
        }

        private void ReleaseLock(string lockid)
        {
            lock (_Locks)
            {
                foreach (var item in _Locks)
                {
                    if (item.Value.Id == lockid)
                    {
                        _Locks.Remove(item.Key);
                        return;
                    }
                }
            }
        }
    }
}
