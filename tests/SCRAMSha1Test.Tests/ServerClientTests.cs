/*
 * Runs the TLS server and its client together in one process and reads their console output to see
 * that each side authenticated the other. RunServerAndClients configures the server with a
 * certificate file from the test output folder, starts it on a port found free just before,
 * launches each client on its own thread, and polls the captured output until one server-result
 * line per client appears or time runs out; then it stops the server and restores the console. The
 * tests count result lines, so every client must produce both.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using Xunit;

namespace SCRAMSha1Test.Tests
{
    public class ServerClientTests
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free port; the listener is stopped at once so
        /// the server can bind it.
        /// </summary>
        static int FreePort()
        {
            TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            int _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _listener.Stop();
            return _port;
        }

        // Starts the server as MainClass sets it up, on a free port, and the given number of clients at once;
        // returns the console output once every client has its result or 30 seconds have passed.
        static string RunServerAndClients(int client_count)
        {
            int _port = FreePort();
            SCRAMSha1TestServer _server = new SCRAMSha1TestServer();
            _server.Setup(new ServerConfig
            {
                Port = _port,
                Ip = "Any",
                MaxConnectionNumber = 1000,
                Mode = SocketMode.Tcp,
                Name = "SCRAMSha1TestServer",
                Security = "tls",
                Certificate = new CertificateConfig { FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScramTest.pfx"), Password = "<pfx-password>" }
            });

            TextWriter _out = Console.Out;
            StringWriter _writer = new StringWriter();
            // Synchronized because session threads and client threads write to the console at the
            // same time, and StringWriter itself does no locking.
            Console.SetOut(TextWriter.Synchronized(_writer));
            try
            {
                _server.Start();
                // Start gives false instead of throwing when, for example, the certificate cannot
                // be loaded, so this state check is what fails the test.
                Assert.Equal(ServerState.Running, _server.State);

                Thread[] _clients = Enumerable.Range(0, client_count)
                    .Select(i => new Thread(() => new SCRAMSha1TestClient().StartClient(_port))).ToArray();
                foreach (Thread _client in _clients)
                    _client.Start();
                Stopwatch _watch = Stopwatch.StartNew();
                // A timeout does not fail here; the assertions on the returned output do.
                while (Regex.Matches(_writer.ToString(), "Is server authenticated\\?:").Count < client_count && _watch.Elapsed < TimeSpan.FromSeconds(30))
                    Thread.Sleep(100);
            }
            finally
            {
                // Stop closes the listener and every open session even when a client is still
                // waiting.
                _server.Stop();
                Console.SetOut(_out);
            }
            return _writer.ToString();
        }

        [Fact]
        public void ClientAndServerAuthenticateEachOtherOverTls()
        {
            string _output = RunServerAndClients(1);
            Assert.Contains("Is client authenticated? True", _output);
            Assert.Contains("Is server authenticated?:  True", _output);
        }

        [Fact]
        public void ClientsThatStartTogetherAreEachAuthenticated()
        {
            string _output = RunServerAndClients(8);
            // MaxConnectionNumber is 1000, so none of the eight connections is refused and each
            // must print both results.
            Assert.Equal(8, Regex.Matches(_output, "Is client authenticated\\? True").Count);
            Assert.Equal(8, Regex.Matches(_output, "Is server authenticated\\?:  True").Count);
        }
    }
}
