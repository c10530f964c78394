/*
 * Starts an FTPS server as a python3 child process for the test class, inside a fresh work folder
 * in the temp directory. The constructor picks a free loopback port, launches the script with the
 * port, credentials and Root, then polls until the port accepts connections. NewClient builds
 * clients pointed at that port, and Dispose stops the process and deletes the work folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MELDEDEX.Tests
{
    // Runs the real pyftpdlib FTPS server (ftps_server.py) on a free loopback port for the tests.
    public sealed class FtpsServer : IDisposable
    {
        public const string User = "meldedex";
        public const string Password = "clave";

        public readonly int Port;
        /// <summary>
        /// Root is the folder the server serves, and Local is a sibling for client-side files. Both
        /// sit under the same work folder.
        /// </summary>
        public readonly string Root;
        public readonly string Local;
        private readonly Process _server;

        public FtpsServer()
        {
            string work = Path.Combine(Path.GetTempPath(), "meldedex-" + Guid.NewGuid().ToString("N"));
            Root = Path.Combine(work, "root");
            Local = Path.Combine(work, "local");
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(Local);

            // Binding to port 0 lets the OS pick a free port, which is read back and released so
            // the server can take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ftps_server.py");
            _server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "\"" + script + "\" " + Port + " " + User + " " + Password + " \"" + Root + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            // Reading stderr asynchronously keeps the redirected pipe drained, so the child cannot
            // block writing to it.
            _server.BeginErrorReadLine();

            // Retries every 100 ms. It gives up after 100 retries, about ten seconds, or as soon
            // as the process has exited.
            for (int i = 0; ; i++)
            {
                try
                {
                    // A successful connect shows the server is listening. The probe connection is
                    // closed at once and the constructor returns.
                    using (new TcpClient("127.0.0.1", Port)) return;
                }
                catch (SocketException)
                {
                    if (i == 100 || _server.HasExited) throw new InvalidOperationException("The FTPS server did not start.");
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// The defaults give a client that should log in. Tests override the certificate flag or
        /// the password to exercise failures.
        /// </summary>
        public Client NewClient(bool acceptInvalidCertificate = true, string password = Password)
        {
            return new Client
            {
                Host = "127.0.0.1",
                Port = Port,
                User = User,
                Password = password,
                AcceptInvalidCertificate = acceptInvalidCertificate
            };
        }

        public void Dispose()
        {
            // Waiting after the kill ensures the process has fully exited before its folder is
            // deleted.
            if (!_server.HasExited) _server.Kill();
            _server.WaitForExit();
            // The parent of Root is the whole work folder, so Local is removed as well.
            Directory.Delete(Path.GetDirectoryName(Root), true);
        }
    }
}
