/*
 * Opens a TcpClient with an upper bound on the wait. Connect runs BeginConnect on a background
 * thread, waits for it up to the timeout, and then reads the flags that thread set. It returns the
 * connected client, or null on a connection error or timeout, without rethrowing the stored
 * exception.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading; 

namespace SocketUtilities
{
    internal class SecureSocketTimeOut
    {
        protected string       _hostname;
        protected int          _port;
        protected int          _timeout_milliseconds;
        protected TcpClient    _connection;
        /// <summary>
        /// Written by the connect thread and read by Connect after the join; it becomes true only
        /// after TcpClient.Connect returns.
        /// </summary>
        protected bool         _connected;
        protected Exception    _exception;

        public SecureSocketTimeOut(string hostname, int port, int timeout_milliseconds)
        {
            _hostname             = hostname;
            _port                 = port;
            _timeout_milliseconds = timeout_milliseconds;
        }

        public TcpClient Connect()
        {
            Thread connect_thread;

            // kickoff Thread
            _connected = false;
            _exception = null;
            connect_thread              = new Thread(new ThreadStart(this.BeginConnect));
            connect_thread.IsBackground = true;
            connect_thread.Start();
            // Waits at most the timeout, for example 5000 ms when called with TCP_TIMEOUT, and
            // returns early once the thread ends.
            connect_thread.Join(_timeout_milliseconds);

            // check if socket is connected
            if (_connected == true)
            {
                connect_thread.Abort();
                return _connection;
            }
                          
            // check for exception from thread
            if (_exception != null)
            {
                connect_thread.Abort();
                return null;
            }
            
            //timed out!
            connect_thread.Abort();
            // Reached when neither flag is set in time; no client is returned, even if the attempt
            // would have completed later.
            return null;
        }

        protected void BeginConnect()
        {
            try
            {
                // create the socket object
                _connection = new TcpClient();
                IPAddress ip_addr = ParseIP(_hostname);
                if (ip_addr != null)
                    _connection.Connect(ip_addr, _port);
                else
                    _connection.Connect(_hostname, _port);
                _connected = true;
            }
            catch (Exception e)
            { 
                // save the exception to be thrown on main thread.
                _exception = e;
            }
        }

        IPAddress ParseIP(string ip_address)
        {
            try
            {
                return IPAddress.Parse(ip_address);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
