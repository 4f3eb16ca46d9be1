// Stand-in for SuperSocket 1.6 (SuperSocket.SocketBase): a TCP server, over TLS where the config says
// "tls", that gives each connection a session and hands its requests to the commands of the derived
// server's assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Protocol;

namespace SuperSocket.SocketBase
{
    public abstract class AppServer<TAppSession, TRequestInfo>
        where TAppSession : AppSession<TAppSession, TRequestInfo>, new()
        where TRequestInfo : class, IRequestInfo
    {
        private readonly IReceiveFilterFactory<TRequestInfo> _filter_factory;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private Dictionary<string, CommandBase<TAppSession, TRequestInfo>> _commands;
        private IServerConfig _config;
        private X509Certificate2 _certificate;
        private TcpListener _listener;

        protected AppServer(IReceiveFilterFactory<TRequestInfo> receive_filter_factory)
        {
            _filter_factory = receive_filter_factory;
            // A new server starts as NotStarted in this stub; in SuperSocket it is NotInitialized
            // until Setup succeeds.
            State = ServerState.NotStarted;
        }

        public ServerState State { get; private set; }

        /// <summary>
        /// This Setup only keeps the config and loads commands, always returning true;
        /// SuperSocket's Setup checks the config and returns false when it cannot set the server
        /// up.
        /// </summary>
        public bool Setup(IServerConfig config)
        {
            _config = config;
            _commands = GetType().Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(CommandBase<TAppSession, TRequestInfo>).IsAssignableFrom(t))
                .Select(t => (CommandBase<TAppSession, TRequestInfo>)Activator.CreateInstance(t))
                .ToDictionary(c => c.Name);
            return true;
        }

        // A start that fails leaves State as it was; it does not throw.
        public bool Start()
        {
            try
            {
                if ("tls".Equals(_config.Security, StringComparison.OrdinalIgnoreCase))
                    _certificate = new X509Certificate2(_config.Certificate.FilePath, _config.Certificate.Password);
                IPAddress _address = "Any".Equals(_config.Ip, StringComparison.OrdinalIgnoreCase) ? IPAddress.Any : IPAddress.Parse(_config.Ip);
                _listener = new TcpListener(_address, _config.Port);
                _listener.Start();
            }
            catch (Exception)
            {
                _listener = null;
                return false;
            }

            State = ServerState.Running;
            new Thread(() => AcceptLoop(_listener)) { IsBackground = true }.Start();
            return true;
        }

        public void Stop()
        {
            if (State != ServerState.Running)
                return;
            State = ServerState.NotStarted;
            _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient _client in _clients)
                    _client.Close();
            }
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient _client;
                try
                {
                    _client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // the listener was stopped
                }
                new Thread(() => RunSession(_client)) { IsBackground = true }.Start();
            }
        }

        private void RunSession(TcpClient client)
        {
            TAppSession _session = new TAppSession();
            Stream _stream;
            try
            {
                _stream = client.GetStream();
                if (_certificate != null)
                {
                    SslStream _ssl_stream = new SslStream(_stream, false);
                    _ssl_stream.AuthenticateAsServer(_certificate);
                    _stream = _ssl_stream;
                }

                lock (_clients)
                {
                    if (State != ServerState.Running || _clients.Count >= _config.MaxConnectionNumber)
                    {
                        client.Close();
                        return;
                    }
                    _session.Initialize(Guid.NewGuid().ToString(), (IPEndPoint)client.Client.RemoteEndPoint, _stream);
                    _clients.Add(client);
                }
            }
            catch (Exception)
            {
                client.Close(); // the handshake failed: no session
                return;
            }

            CloseReason _reason = CloseReason.ClientClosing;
            IReceiveFilter<TRequestInfo> _filter = _filter_factory.CreateFilter();
            byte[] _buffer = new byte[4096];
            try
            {
                _session.OnSessionStarted();
                int _read;
                while ((_read = _stream.Read(_buffer, 0, _buffer.Length)) > 0)
                {
                    foreach (TRequestInfo _request in _filter.Filter(_buffer, 0, _read))
                        ExecuteCommand(_session, _request);
                }
            }
            catch (Exception)
            {
                _reason = CloseReason.SocketError;
            }

            lock (_clients)
                _clients.Remove(client);
            client.Close();
            if (State != ServerState.Running)
                _reason = CloseReason.ServerShutdown;
            _session.OnSessionClosed(_reason);
        }

        private void ExecuteCommand(TAppSession session, TRequestInfo request)
        {
            CommandBase<TAppSession, TRequestInfo> _command;
            if (!_commands.TryGetValue(request.Key, out _command))
            {
                session.HandleUnknownRequest(request);
                return;
            }

            try
            {
                _command.ExecuteCommand(session, request);
            }
            catch (Exception e)
            {
                session.HandleException(e);
            }
        }
    }
}
