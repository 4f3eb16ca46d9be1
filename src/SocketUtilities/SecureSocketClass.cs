/*
 * Wraps a client TcpClient with an optional TLS layer. Connect validates its arguments, opens the
 * TCP connection through SecureSocketTimeOut, performs the TLS handshake when asked, and only then
 * calls the OnConnect hook. _is_secure_connection is fixed at connect time and then routes Write
 * and Read to the SslStream or the raw network stream. OnClose tears both streams down and clears
 * them, which makes IsConnected false. Derived classes override OnConnect, OnConnectionDropped and
 * OnClose to react to these transitions, while the two certificate callbacks decide whether the
 * server's certificate is accepted during the handshake.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;

namespace SocketUtilities
{ 
    internal class SecureSocketClass
    {
        /// <summary>
        /// Cached first IPv4 address of the local host, shared by all instances and filled lazily
        /// by SetMyIPAddress.
        /// </summary>
        private static IPAddress _my_ip_address = null;
        public const int TCP_TIMEOUT = 5000;    //5 secs timeout interval for connect with server
        /// <summary>
        /// Each read returns at most this many bytes, so a longer message reaches the caller over
        /// several reads.
        /// </summary>
        private const int BufferSize = 2048;    //Buffer size of socket objects

        string _server_ip_addr;
        int _port_num;
        TcpClient _tcp_client_socket = null;
        SslStream _ssl_stream = null;
        string _certificate_subject_name = string.Empty;
        /// <summary>
        /// Chosen in Connect and read by Write and Read to pick the SslStream or the plain network
        /// stream.
        /// </summary>
        bool _is_secure_connection = false;

        //Constructor
        public SecureSocketClass()
        {
            _is_secure_connection = false;
        }

        #region Connect

        bool Connect(string server_ip_addr, string port_num) //Unsecured connect with server
        {
            return Connect(server_ip_addr, port_num, string.Empty, false, false);
        }

        //Deals with any type of server - self-signed or otherwise(trusted)
        bool Connect(string server_ip_addr, string port_num, string certificate_subject_name, bool use_secure_connection, bool validate_self_signed_untrusted_cert)
        {
            //Don't try to connect if already connected!
            if (IsConnected())
            {
                // The new arguments are ignored in this case, so connecting to another server
                // needs Close first.
                return true; //Return 'connection successful'
            }

            if (string.IsNullOrEmpty(server_ip_addr))
            {
               throw new ArgumentException("Please specify a valid server IP address.");
            }

            if (string.IsNullOrEmpty(port_num))
            {
                throw new ArgumentException("Please specify a valid port number.");
            }

            _server_ip_addr = server_ip_addr;
            _is_secure_connection = use_secure_connection;

            try
            {
                // A non-numeric string such as "80a" makes Convert throw FormatException, which is
                // reported as the same ArgumentException as an empty port.
                _port_num = Convert.ToInt32(port_num);
            }
            catch
            {
                throw new ArgumentException("Please specify a valid port number.");
            }

            //Get our ip addr
            SetMyIPAddress();

            try
            {
                // The helper returns null instead of throwing on failure or timeout; nothing else
                // then runs and IsConnected reports false.
                _tcp_client_socket = new SecureSocketTimeOut(_server_ip_addr, _port_num, TCP_TIMEOUT).Connect();
                if (_tcp_client_socket != null)
                {
                    if (_is_secure_connection)
                        SetSSLStream(certificate_subject_name, validate_self_signed_untrusted_cert);

                    // OnConnect runs only after the TLS handshake, so a derived class that starts
                    // reading there never reads before the SslStream exists.
                    OnConnect();
                }
            }
            catch (Exception)
            {
                // Reached when SetSSLStream or OnConnect throws; closing drops the TCP connection
                // and clears both fields, so the return below is false.
                OnClose(); //try to close any existing tcp client connection
            }

            return IsConnected();
        }

        void SetSSLStream(string certificate_subject_name, bool validate_self_signed_untrusted_cert)
        {
            // Kept for ValidateServerSelfSignedCertificate, which compares it with the
            // certificate's CN during the handshake.
            _certificate_subject_name = certificate_subject_name;
            if (validate_self_signed_untrusted_cert)
            {
                // The false argument means the SslStream owns the network stream, so closing the
                // SslStream also closes it.
                _ssl_stream = new SslStream(_tcp_client_socket.GetStream(), false,
                                             new RemoteCertificateValidationCallback(ValidateServerSelfSignedCertificate), null);
            }
            else
            {
                _ssl_stream = new SslStream(_tcp_client_socket.GetStream(), false,
                                            new RemoteCertificateValidationCallback(ValidateServerCertificate), null);
            }

            try
            {
                // The subject name, not the server address, is given as the target host, so the
                // name check during validation is made against it.
                _ssl_stream.AuthenticateAsClient(certificate_subject_name);
            }
            catch (AuthenticationException e)
            {
                // Clearing the stream makes SecuredWrite and SecuredRead refuse to use a stream
                // whose handshake failed.
                _ssl_stream = null;
                throw e;
            }
        }

        public bool UnSecuredConnect(string server_ip_addr, string port_num) //Another name for Unsecured connect with server
        {
            return Connect(server_ip_addr, port_num);
        }

        public bool SecuredConnect(string server_ip_addr, string port_num, string certificate_subject_name, bool validate_self_signed_untrusted_cert)
        {
            return Connect(server_ip_addr, port_num, certificate_subject_name, true, validate_self_signed_untrusted_cert);
        }

        #endregion Connect

        public void Close()
        {
            // Calls the virtual OnClose, so overrides in derived classes, such as stopping a read
            // thread, run as well.
            OnClose();
        }

        protected void Write(byte[] write_buffer)
        {
            if (!IsConnected())
                throw new ApplicationException("Write: Socket not connected");

            if ((write_buffer == null) || (write_buffer.Length < 1))
                throw new ApplicationException("Write: Write Buffer to be sent cannot be null/empty");

            if (_is_secure_connection)
                SecuredWrite(write_buffer);
            else
                UnSecuredWrite(write_buffer);
        }

        void SecuredWrite(byte[] write_buffer)
        {
            if (_ssl_stream == null)
                throw new ApplicationException("SecuredWrite: Invalid TLS connection");

            if ((write_buffer == null) || (write_buffer.Length < 1))
                throw new ArgumentException("SecuredWrite: Write Buffer to be sent cannot be null/empty");

            try
            {
                _ssl_stream.Write(write_buffer, 0, write_buffer.Length);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        void UnSecuredWrite(byte[] write_buffer)
        {
            if ((write_buffer == null) || (write_buffer.Length < 1))
                throw new ApplicationException("UnSecuredWrite: Write Buffer to be sent cannot be null/empty");

            try
            {
                _tcp_client_socket.GetStream().Write(write_buffer, 0, write_buffer.Length);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Any non-null buffer returned is BufferSize long, and only its first num_bytes_read bytes
        /// hold data. When not connected it returns null and sets the count to zero, which callers
        /// can treat as a dropped connection.
        /// </summary>
        protected byte[] Read(ref int num_bytes_read)
        {
            if (!IsConnected())
            {
                num_bytes_read = 0;
                return null;
            }

            if (_is_secure_connection)
                return SecuredRead(ref num_bytes_read);
            else
                return UnSecuredRead(ref num_bytes_read);
        }

        byte[] SecuredRead(ref int num_bytes_read)
        {
            byte[] read_buffer;
            if (_ssl_stream == null)
                return null;

            if (!IsConnected())
                return null;

            read_buffer = new byte[BufferSize];
            try
            {
                // Stream.Read returns zero when the peer has closed the connection, which callers
                // see the same way as a failed read.
                num_bytes_read = _ssl_stream.Read(read_buffer, 0, read_buffer.Length);
            }
            catch (Exception)
            {
                // A failed read is reported as null with a zero count, the same signal as an
                // orderly close.
                read_buffer = null;
                num_bytes_read = 0;
            }

            return read_buffer;
        }

        byte[] UnSecuredRead(ref int num_bytes_read)
        {
            if (!IsConnected())
                return null;

            byte[] read_buffer = new byte[BufferSize];
            try
            {
                num_bytes_read = _tcp_client_socket.GetStream().Read(read_buffer, 0, read_buffer.Length);
            }
            catch (Exception)
            {
                read_buffer = null;
                num_bytes_read = 0;
            }

            return read_buffer;
        }

        /// <summary>
        /// Hook called once the connection, and its TLS layer if requested, is ready; empty here.
        /// </summary>
        protected virtual void OnConnect()
        {

        }

        protected virtual void OnDataReceived(byte[] read_buffer, string socket_addr)
        {

        }

        /// <summary>
        /// By default a dropped connection simply closes the socket.
        /// </summary>
        protected virtual void OnConnectionDropped()
        {
            OnClose();
        }

        protected virtual void OnClose()
        {
            try
            {
                // The SslStream is closed first because it wraps the TcpClient's stream. The
                // TcpClient is closed only while it still reports Connected, and both references
                // are cleared afterwards so that IsConnected returns false.
                if(_ssl_stream != null)
                    _ssl_stream.Close();

                if (IsConnected())
                    _tcp_client_socket.Close(); //Close tcp client connection

                _ssl_stream = null;
                _tcp_client_socket = null;
            }
            catch
            {
                //ignore exceptions
            }
        }

        #region Test for cert names

        /// <summary>
        /// Used when self-signed certificates are not allowed: the certificate is accepted only if
        /// the platform's validation found no policy errors.
        /// </summary>
        public bool ValidateServerCertificate(
                object sender,
                X509Certificate certificate,
                X509Chain chain,
                SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Accepts a certificate with no policy errors outright. Otherwise its CN must equal the
        /// stored subject name and the errors must include chain errors, and each chain status must
        /// then be NoError, except an UntrustedRoot on a certificate whose subject equals its
        /// issuer.
        /// </summary>
        bool ValidateServerSelfSignedCertificate(
                object sender,
                X509Certificate certificate,
                X509Chain chain,
                SslPolicyErrors sslPolicyErrors)
        {
            //First test. Simply accept validate server certificate if there are no sslpolicy errors
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            //Next, compare our desired server name to that of the certificate CN.
            if (!_certificate_subject_name.Equals(GetCNString(certificate.Subject)))
                return false;

            //Check for certificate chain errors
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                if ((chain != null) && (chain.ChainStatus != null))
                {
                    // It is self-signed certificate.
                    foreach (X509ChainStatus _x509_chain_status_element in chain.ChainStatus)
                    {
                        //Ignore the following errors:
                        if ((certificate.Subject == certificate.Issuer) &&
                             (_x509_chain_status_element.Status == X509ChainStatusFlags.UntrustedRoot))
                        {
                            continue;
                        }
                        else
                        {
                            if (_x509_chain_status_element.Status != X509ChainStatusFlags.NoError)
                            {
                                // If there are any other errors in the certificate chain, the client needs to reject the certificate
                                return false;
                            }
                        }
                    }
                }

                return true;
            }
            else
            {
                //There are errors in certificate validation- RemoteCertificateNameMismatch or RemoteCertificateNotAvailable 
                return false;
            }
        }

        /// <summary>
        /// Takes the text after the first '=' in the first comma-separated part of the subject.
        /// "CN=ScramTest, O=Test" gives "ScramTest", while "OU=Dev, CN=ScramTest" gives "Dev", so
        /// the CN comparison matches only when CN comes first.
        /// </summary>
        string GetCNString(string _certificate_subject)
        {
            string _common_name;
            if (string.IsNullOrEmpty(_certificate_subject))
                return string.Empty;

            _common_name = _certificate_subject.Split(',')[0]; //split by the ',' between OU and CN
            _common_name = _common_name.Split('=')[1];  //split by the '=' between CN and <CN string>
            if (string.IsNullOrEmpty(_common_name))
                return string.Empty;

            return _common_name;
        }

        #endregion Test for cert names

        #region IP Address

        /// <summary>
        /// Stops at the first IPv4 address returned for the host name; if there is none, the cached
        /// address stays null.
        /// </summary>
        static void SetMyIPAddress() //Set our ipaddress.
        {
            IPAddress[] _local_addresses = Dns.GetHostAddresses(Dns.GetHostName());
            foreach (IPAddress ipa in _local_addresses)
            {
                if (ipa.AddressFamily == AddressFamily.InterNetwork)
                {
                    //Yea! we have the IP address - store it
                    _my_ip_address = ipa;
                    return;
                }
            }
        }

        public static String strGetMyIPAddress()
        {
            if (_my_ip_address == null)
                SetMyIPAddress();

            return _my_ip_address.ToString();
        }

        public static IPAddress getMyIPAddress()
        {
            if (_my_ip_address == null)
                SetMyIPAddress();

            return _my_ip_address;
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

        #endregion IP Address

        #region Properties

        /// <summary>
        /// TcpClient.Connected reflects the socket state as of the last operation, so a peer that
        /// closed silently is only noticed after a read or write.
        /// </summary>
        public bool IsConnected() { if (_tcp_client_socket == null) return false; else return _tcp_client_socket.Connected; }

        #endregion Properties
    }
}
