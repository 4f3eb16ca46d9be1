using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using Xunit;

namespace SCRAMSha1Test.Tests
{
    public class ServerClientTests
    {
        static int FreePort()
        {
            TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            int _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _listener.Stop();
            return _port;
        }

        [Fact]
        public void ClientAndServerAuthenticateEachOtherOverTls()
        {
            int _port = FreePort();
            // set up as MainClass sets it up, on a free port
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
            Console.SetOut(TextWriter.Synchronized(_writer));
            try
            {
                _server.Start();
                Assert.Equal(ServerState.Running, _server.State);

                new SCRAMSha1TestClient().StartClient(_port);
                Stopwatch _watch = Stopwatch.StartNew();
                while (!_writer.ToString().Contains("Is server authenticated?:") && _watch.Elapsed < TimeSpan.FromSeconds(30))
                    Thread.Sleep(100);
            }
            finally
            {
                _server.Stop();
                Console.SetOut(_out);
            }

            string _output = _writer.ToString();
            Assert.Contains("Is client authenticated? True", _output);
            Assert.Contains("Is server authenticated?:  True", _output);
        }
    }
}
