using System;
using System.Threading;                         //Thread
using System.Net.NetworkInformation;            //NetworkInterface
using System.Globalization;                     //CultureInfo
using System.Security.Cryptography;             //RandomNumberGenerator
using System.Text;                              //Encoding
using System.Net;                               //IPAddress

namespace SocketUtilities
{
    //Client socket that reads on a background thread and raises events for incoming data and connection loss.
    internal sealed class SecureSocketService : SecureSocketClass
    {
        /// <summary>
        /// Arguments to be passed out at socket write data events
        /// </summary>
        public class DataEventArgs : EventArgs     
        {
            string _socket_data;
            byte[] _socket_data_bytes;

            public DataEventArgs(string socket_data)
            {
                _socket_data = socket_data;
            }

            public DataEventArgs(byte[] socket_data_bytes)
            {
                _socket_data_bytes = new byte[socket_data_bytes.Length];
                Buffer.BlockCopy(socket_data_bytes, 0, _socket_data_bytes, 0, _socket_data_bytes.Length);
            }

            public string GetData()
            {
                return _socket_data;
            }

            public byte[] GetDataBytes()
            {
                return _socket_data_bytes;
            }
        };

        /// <summary>
        /// Arguments to be passed out on socket connection loss events
        /// </summary>
        public class ConnectionLossArgs: EventArgs
        {
            bool _connection_lost;
           
            public ConnectionLossArgs(bool connection_lost)    
            {
                _connection_lost = connection_lost;
            }

            public bool IsConnectionLost()
            {
                return _connection_lost;
            }
        };

        public SecureSocketService()
        {   //built to receive string data - default constructor
        }

        public SecureSocketService(bool receive_as_bytes)
        {   //built to receive data as bytes
            _receive_as_bytes = receive_as_bytes;
        }

        #region Events

        //A delegate type for data arriving to port on any socket , to hook up with any method
        //With the defined arguments.
        

        public delegate void DataEventHandler(object source, DataEventArgs e);
        public delegate void ConnectionLossHandler(object source, ConnectionLossArgs e);

        //An event object for OnDataEvent
        public event DataEventHandler OnDataEvent;
        //An event object for OnConnectionLossEvent
        public event ConnectionLossHandler OnConnectionLossEvent;
        #endregion Events

        bool _stop_read_thread = false;
        bool _receive_as_bytes = false;

        #region Socket Commands

        /// <summary>
        /// API to write byte data to socket
        /// </summary>
        /// <param name="write_buffer"></param>
        public void SocketWrite(byte [] write_buffer)
        {
            Write(write_buffer);   
        }

        /// <summary>
        /// API to write string data to socket
        /// </summary>
        /// <param name="write_string"></param>
        public void SocketWrite(string write_string)
        {
            if (string.IsNullOrEmpty(write_string))
                throw new ArgumentException("The string to be written to socket cannot be null or empty.");

            //Convert string to byte array
            byte[] write_buffer = Encoding.UTF8.GetBytes(write_string);
            Write(write_buffer);
        }

        #endregion Socket Commands

        #region Socket Thread

        void StartReadThread()
        {
            _stop_read_thread = false;
            Thread thread = new Thread(new ThreadStart(this.Run));
            thread.IsBackground = true;
            thread.Start();
        }

        void StopReadThread()
        {
            _stop_read_thread = true;
        }

        void Run()               /* thread running method - listening/processing all socket inputs, any command and raising events */
        {
            string return_string = string.Empty;
            int num_bytes_read = 0;
            _stop_read_thread = false;
            byte[] read_buffer = null;
            while (!_stop_read_thread)
            {
                read_buffer = Read(ref num_bytes_read);
                
                if (num_bytes_read == 0)
                {                    
                    OnConnectionDropped();
                    break;
                }

                //On data event handling
                if (_receive_as_bytes && (read_buffer != null))
                {
                    Array.Resize(ref read_buffer, num_bytes_read); //pass on only the bytes that were read, not the whole buffer
                    OnDataEvent?.Invoke(this, new DataEventArgs(read_buffer)); //event to notify data to socket
                }
                else if (!_receive_as_bytes && (read_buffer != null))
                {
                    return_string = Encoding.UTF8.GetString(read_buffer);
                    if (!string.IsNullOrEmpty(return_string))
                        OnDataEvent?.Invoke(this, new DataEventArgs(return_string)); //event to notify data to socket
                }
            };

            _stop_read_thread = true;
        }

        #endregion  Socket Thread

        #region Overrides

        protected override void OnConnectionDropped()
        {
            base.OnConnectionDropped();
            StopReadThread();
            OnConnectionLossEvent?.Invoke(this, new ConnectionLossArgs(true));
        }

        protected override void OnClose()
        {
            base.OnClose(); //Base class close down socket
            StopReadThread();
        }

        protected override void OnConnect()
        {
            StartReadThread();
        }

        #endregion Overrides
    }
}
