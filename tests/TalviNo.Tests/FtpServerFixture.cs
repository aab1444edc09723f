/*
 * Starts a pyftpdlib FTP server as a child process over a fresh temporary root, on a loopback port
 * chosen by the OS. The constructor returns only once the port accepts TCP connections. Dispose
 * stops the process and then deletes the root with everything in it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TalviNo.Tests
{
    /// <summary>
    /// A real FTP server, Debian's python3-pyftpdlib, serving a temporary folder on a free port of
    /// 127.0.0.1 for as long as the test class runs.
    /// </summary>
    public sealed class FtpServerFixture : IDisposable
    {
        public string Root { get; } = Directory.CreateTempSubdirectory("ftproot").FullName;
        public string Url { get; }
        private readonly Process server;

        public FtpServerFixture()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped so the Python server
            // can bind that same port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -d {Root}")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            });
            // Reading both redirected streams asynchronously keeps their pipes drained so the
            // server never blocks on a full output buffer.
            server.BeginErrorReadLine();
            server.BeginOutputReadLine();
            Url = $"ftp://127.0.0.1:{port}/";

            // Polls every 100 ms; after 100 failed connects, or once the server has exited, the
            // filter no longer matches and the SocketException leaves the constructor.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException) when (i < 100 && !server.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // Waiting for exit before the recursive delete means the process no longer uses the
            // root folder.
            server.Kill();
            server.WaitForExit();
            Directory.Delete(Root, true);
        }
    }
}
