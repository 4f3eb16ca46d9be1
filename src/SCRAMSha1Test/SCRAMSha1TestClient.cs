/*
 * Drives the client side of a SCRAM-SHA-1 test exchange over a TLS socket. StartClient connects
 * and, on success, StartScram sends the client first message. Each reply then arrives through
 * OnDataEvent on the socket's read thread, where _current_state picks the step. A server first
 * message is answered with the client final message, and a server final message is checked with
 * VerifyServerSignature, which ends the exchange. Messages are wrapped by SendData and unwrapped
 * on receipt through FilterMarkers.
 */
using System;
using System.Net.Sockets;
using SocketUtilities;
using SASL.ScramSha1;

namespace SCRAMSha1Test
{
    public class SCRAMSha1TestClient
    {
        SecureSocketService _socket_service = null;
        ScramSha1 _scram_client = null;
        FilterMarkers _filter_markers = null;
        string _server_name = "127.0.0.1";
        string _certificate_subject_name = "ScramTest";
        string _user_name                = "scram_test_user_name";
        string _password                 = "<scram-test-password>";
        string _scram_message = string.Empty;
        /// <summary>
        /// Holds which server message is expected next; OnDataEvent reads it, and StartScram and
        /// OnDataEvent advance it.
        /// </summary>
        SCRAMState.STATE _current_state;

        public void StartClient(int port_num)
        {
            _socket_service = new SecureSocketService();
            _socket_service.OnDataEvent += OnDataEvent;
            _socket_service.OnConnectionLossEvent += OnConnectionLossEvent;
            _filter_markers = new FilterMarkers();
            // Passing true selects the certificate callback that accepts a self-signed server
            // certificate whose CN equals _certificate_subject_name, which is also given as the
            // TLS target host.
            _socket_service.SecuredConnect(_server_name, port_num.ToString(), _certificate_subject_name, true);
            if (_socket_service.IsConnected())
            {
                Console.WriteLine("Client connected to server on Port: {0} \n", port_num);
                StartScram();
            }
            else
            {
                Console.WriteLine("Client not connected to server!");
            }
        }

        void OnDataEvent(object source, SecureSocketService.DataEventArgs e)
        {
            bool server_authenticated;
            // Decap returns an empty string for unframed or unparseable data, and the empty checks
            // below then leave the state unchanged.
            _scram_message = _filter_markers.Decap(e.GetData()); //Decap message
            Console.WriteLine("Got server first message \n");

            //Procees scramsha1 test step2 - client - responses
            if ((_current_state == SCRAMState.STATE.AWAITING_SERVER_FIRST_MESSAGE) && (_scram_client != null) && !string.IsNullOrEmpty(_scram_message))
            {
                // An empty result from GetClientFinalMessage returns below without sending
                // anything or changing the state.
                _scram_message = _scram_client.GetClientFinalMessage(_scram_message);
                if (string.IsNullOrEmpty(_scram_message))
                {
                    Console.WriteLine("OnDataEvent: SCRAM internal error \n");
                    return;
                }
                Console.WriteLine("Sending client final message to Server \n");
                SendData(_scram_message);
                // Setting the state after sending works here because this handler runs on the read
                // thread, which reads the next message only after the handler returns.
                _current_state = SCRAMState.STATE.AWAITING_SERVER_LAST_MESSAGE;
            }
             //Procees scramsha1 test step3 - client - server verification
            else if ((_current_state == SCRAMState.STATE.AWAITING_SERVER_LAST_MESSAGE) && (_scram_client != null) && !string.IsNullOrEmpty(_scram_message))
            {
                Console.WriteLine("Got server final message \n");
                server_authenticated = _scram_client.VerifyServerSignature(_scram_message);
                if (server_authenticated) Console.ForegroundColor = ConsoleColor.Green;
                else Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Is server authenticated?:  {0} \n", server_authenticated);
                Console.ResetColor();
                // Moving to INVALID makes both branches above skip any later data.
                _current_state = SCRAMState.STATE.INVALID;
            }  
        }

        void OnConnectionLossEvent(object source, SecureSocketService.ConnectionLossArgs e)      
        {
            Console.WriteLine("Connection lost! \n");
        }
        void StartScram()
        {
            Console.WriteLine("Starting SCRAM with User Name: {0} \n", _user_name);
            //Scram Test StartAuth - client
            _scram_client = new ScramSha1(USER_MODE.CLIENT, _user_name, _password);
            _scram_message = _scram_client.GetClientFirstMessage();
            if (string.IsNullOrEmpty(_scram_message))
            {
                Console.WriteLine(" StartScram: SCRAM internal error \n");
                return;
            }

            Console.WriteLine("Sending client first message to Server \n");
            //The state is set before sending, as the reply may reach the read thread before SendData returns
            _current_state = SCRAMState.STATE.AWAITING_SERVER_FIRST_MESSAGE;
            SendData(_scram_message);
        }

        /// <summary>
        /// Empty strings are dropped before framing. Exceptions thrown by SocketWrite, such as when
        /// the socket is no longer connected, are not caught here and reach the caller.
        /// </summary>
        void SendData(string socket_data)
        {
            //if string is empty
            if (string.IsNullOrEmpty(socket_data))
                return;

            //in absence of appsession by which SendData could be overridden by Supersocket
            //we use our own socket service implementation
            if(_socket_service == null)
            {
                Console.WriteLine("SendData:Client socket object is null!");
            }
            else
                _socket_service.SocketWrite(_filter_markers.Encap(socket_data));
        }
    }
}
