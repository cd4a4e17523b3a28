using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The log file is shared by all tests, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WcfClientLibrary.Tests
{
    internal static class TestFiles
    {
        public const string Contract = "WcfServerReference.IWcfServices";

        /// <summary>An address on a loopback port that nothing listens on yet.</summary>
        public static string FreeAddress()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/WcfServices";
        }

        /// <summary>Writes a client configuration file holding the given system.serviceModel content.</summary>
        public static string Config(string serviceModel)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            File.WriteAllText(path, "<configuration><system.serviceModel>" + serviceModel + "</system.serviceModel></configuration>");
            return path;
        }
    }
}
