/*
 * Starts a Python HTTP server over the sample catalogue on a free loopback port and points
 * http_proxy at it, so the program's requests reach it. The process is killed when the test class
 * finishes. The assembly attribute turns off parallel runs because tests share this process-wide
 * setting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorvaRen.Tests
{
    /// <summary>
    /// Starts the site's stand-in over the sample catalogue, as the program's HTTP proxy, and stops it.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        private readonly Process _server;

        public SiteFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output folder until one holds stubs; TrimEnd('/') keeps
            // GetDirectoryName from only dropping a trailing slash.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            // Port 0 lets the system pick a free port, which is released again for the server to
            // bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string zimuku = Path.Combine(root, "stubs", "zimuku");
            _server = Process.Start(new ProcessStartInfo("python3", $"\"{zimuku}/server.py\" {port} \"{zimuku}/sample\"") { UseShellExecute = false });
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
            // Retries up to 100 times with 100 ms sleeps; the 101st failed connection is not
            // caught and fails the fixture.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            _server.Kill();
        }
    }
}
