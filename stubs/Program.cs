// Stand-in for the back-end services that the Foresight.Service clients call; not the real services.
using System;
using System.Threading;

namespace Foresight.Service.Stubs
{
    public static class Program
    {
        public const int DEFAULT_PORT = 5080;
        public const string DEFAULT_DATAFOLDER = "stub-data";

        /// <summary>
        /// Arguments: the port (default 5080) and the data folder (default stub-data).
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? Convert.ToInt32(args[0]) : DEFAULT_PORT;
            string datafolder = args.Length > 1 ? args[1] : DEFAULT_DATAFOLDER;
            using (BackEnd backend = BackEnd.Start(port, datafolder))
            {
                Console.WriteLine("Stand-in back end listening on {0}, data in {1}", backend.BaseUrl, backend.DataFolder);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
