using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Foresight.Service.Stubs;
using Xunit;

namespace Foresight.Service.Tests
{
    /// <summary>
    /// Starts the stand-in back end in this process on a free port, with a temporary data folder.
    /// </summary>
    public sealed class BackEndFixture : IDisposable
    {
        private readonly BackEnd _BackEnd;

        public BackEndFixture()
        {
            _BackEnd = BackEnd.Start(FreePort(), Path.Combine(Path.GetTempPath(), "stub-" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>
        /// A loopback port that nothing listens on at the moment.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public string DataFolder => _BackEnd.DataFolder;

        public string Url(string service)
        {
            return _BackEnd.BaseUrl + service + "/";
        }

        public void Dispose()
        {
            _BackEnd.Dispose();
            Directory.Delete(DataFolder, true);
        }
    }

    [CollectionDefinition("back end")]
    public class BackEndCollection : ICollectionFixture<BackEndFixture>
    {
    }
}
