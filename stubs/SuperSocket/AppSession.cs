// Stand-in for SuperSocket 1.6 (SuperSocket.SocketBase): one client connection of an AppServer.
using System;
using System.IO;
using System.Net;
using System.Text;
using SuperSocket.SocketBase.Protocol;

namespace SuperSocket.SocketBase
{
    public enum SocketMode { Tcp }

    public enum ServerState { NotStarted, Running }

    public enum CloseReason { ClientClosing, ServerShutdown, SocketError }

    public abstract class AppSession<TAppSession, TRequestInfo>
        where TAppSession : AppSession<TAppSession, TRequestInfo>, new()
        where TRequestInfo : class, IRequestInfo
    {
        private Stream _stream;
        private readonly object _send_lock = new object();

        public string SessionID { get; private set; }
        public IPEndPoint RemoteEndPoint { get; private set; }

        internal void Initialize(string session_id, IPEndPoint remote_end_point, Stream stream)
        {
            SessionID = session_id;
            RemoteEndPoint = remote_end_point;
            _stream = stream;
        }

        public void Send(string message)
        {
            byte[] _data = Encoding.UTF8.GetBytes(message);
            lock (_send_lock)
            {
                _stream.Write(_data, 0, _data.Length);
                _stream.Flush();
            }
        }

        public void Send(string format, params object[] args)
        {
            Send(string.Format(format, args));
        }

        protected internal virtual void OnSessionStarted()
        {
        }

        protected internal virtual void OnSessionClosed(CloseReason reason)
        {
        }

        protected internal virtual void HandleUnknownRequest(TRequestInfo requestInfo)
        {
        }

        /// <summary>
        /// An exception from a command is ignored here and the session goes on; SuperSocket's
        /// default logs it and closes the session.
        /// </summary>
        protected internal virtual void HandleException(Exception e)
        {
        }
    }

    public abstract class AppSession<TAppSession> : AppSession<TAppSession, StringRequestInfo>
        where TAppSession : AppSession<TAppSession, StringRequestInfo>, new()
    {
    }
}
