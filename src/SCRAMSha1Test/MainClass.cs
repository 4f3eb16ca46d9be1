/*
 * Console entry point for a SCRAM-SHA-1 demo with three modes chosen from one line of input: a TLS
 * server, a client on the same port, or a local run of the whole SCRAM exchange. The test mode
 * drives a client and a server ScramSha1 object through the four messages in order and prints
 * whether each side authenticated the other.
 */
using System;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase;

namespace SCRAMSha1Test
{
	class MainClass
	{
		/// <summary>
		/// Runs one demo mode, then waits for Enter so the output stays visible before the program
		/// exits.
		/// </summary>
		public static void Main (string[] args)
		{
			MainClass my_class = new MainClass ();
			my_class.StartScramDemo ();
			Console.WriteLine ("Press enter to close application");
			Console.ReadLine ();	
		}

		public MainClass ()
		{

		}

		private void SetUpSCRAMSha1TestServer(){			
			// The server certificate comes from a PFX file named by a relative path, unlocked with
			// this password.
			CertificateConfig _certificate_config = new CertificateConfig {FilePath = "ScramTest.pfx", Password = "<pfx-password>"};
			// Listens on every interface at the shared port, over TCP with TLS, with at most 1000
			// connections.
			IServerConfig _server_config = new ServerConfig{ Port = _port_num, 
				Ip = "Any", 
				MaxConnectionNumber = 1000, 
				Mode = SocketMode.Tcp,
				Name = "SCRAMSha1TestServer",
				Security = "tls",
				Certificate = _certificate_config};									


			_SCRAMSha1Test_server = new SCRAMSha1TestServer ();
			_SCRAMSha1Test_server.Setup (_server_config);

		}


		private void StartSCRAMSha1TestServer(){
			SetUpSCRAMSha1TestServer ();
			if (_SCRAMSha1Test_server == null)
				throw new Exception ("Server object not initialized");
			
			_SCRAMSha1Test_server.Start ();
			if (_SCRAMSha1Test_server.State == ServerState.Running)
				Console.WriteLine ("Server started and listening on Port: {0} \n", _port_num);
			else
				Console.WriteLine ("Failed to start!");



			Console.WriteLine ("Press any key to stop server!");
			// Blocks here while the server handles sessions; any key press leads on to Stop.
			Console.ReadKey ();

			_SCRAMSha1Test_server.Stop ();
			if (_SCRAMSha1Test_server.State != ServerState.Running)
				Console.WriteLine ("Server stopped!");
			else
				Console.WriteLine ("Failed to stop!");		
		}




		private void StartScramDemo(){
			Console.WriteLine ("Type S or s and press enter to start server \n");
			Console.WriteLine ("Type C or c and press enter to start client \n ");	
			Console.WriteLine ("Type T or t and press enter to test the SCRAM code using RFC 5802 test vectors \n");	

			string _selection = Console.ReadLine ();

			// Only S, C or T, in either case, selects a mode; any other input returns with no
			// action.
			if (_selection.Equals ("S") || _selection.Equals ("s")) {
				StartSCRAMSha1TestServer ();
			} else if (_selection.Equals ("C") || _selection.Equals ("c")) {
				SCRAMSha1TestClient _SCRAM_client = new SCRAMSha1TestClient ();
				_SCRAM_client.StartClient(_port_num);
			} else if (_selection.Equals ("T") || _selection.Equals ("t")) {
				Console.WriteLine("\n ");
				SCRAMWithTestVector ();
			}
		}


		private void SCRAMWithTestVector(){
			string userName = "user";
			string password = "pencil";

			Console.ForegroundColor = ConsoleColor.Blue;
			//http://tools.ietf.org/html/rfc5802#section-3
			Console.WriteLine ("xxxxxxxxxxxxxxxxxxxxxxx Test Vectors xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx \n");
			Console.WriteLine ("User name: {0} \n", userName);
			Console.WriteLine ("Password:  {0} \n", password);	
			Console.WriteLine ("Client nonce: fyko+d2lbbFgONRv9qkxdawL \n");
			Console.WriteLine ("Server nonce: 3rfcNHYJY1ZVvWVs7j \n");
			Console.WriteLine ("Iteration count: 4096 \n");
			Console.WriteLine ("Password salt:  QSXCR+Q6sek8bf92 \n");	
			Console.WriteLine ("xxxxxxxxxxxxxxxxxxxxxxx Test Vectors xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx \n");
			Console.ResetColor ();
			
			
			string scram_message = string.Empty;
			
			// to test for client proof
			SASL.ScramSha1.ScramSha1.UseTestVectors (true);
			
			// The client must produce its first message before the server object can exist,
			// because the server is built from that message.
			SASL.ScramSha1.ScramSha1 _client_auth_object = new SASL.ScramSha1.ScramSha1 (SASL.ScramSha1.USER_MODE.CLIENT, userName, password);
			scram_message = _client_auth_object.GetClientFirstMessage ();
			Console.WriteLine("Client First Message: {0} \n", scram_message);
			
			SASL.ScramSha1.ScramSha1 _server_auth_object = new SASL.ScramSha1.ScramSha1 (SASL.ScramSha1.USER_MODE.SERVER, scram_message);
			// The server answers using the password it holds for the user, which here is the
			// client's own.
			scram_message = _server_auth_object.GetServerFirstMessage (password);
			
			Console.WriteLine("Server First Message: {0} \n", scram_message);
			// The client final message is derived from the server first message, so these steps
			// must run in this order.
			scram_message = _client_auth_object.GetClientFinalMessage (scram_message);
			Console.WriteLine("Client Final Message: {0} \n", scram_message);
			bool _auth_status = false;
			// The server checks the client's proof, reports it through _auth_status and returns
			// the final message that the client verifies next.
			scram_message = _server_auth_object.GetServerFinalMessage (scram_message, out _auth_status);
			Console.WriteLine("Server Final Message: {0} \n", scram_message);
			
			if (_auth_status)
				Console.ForegroundColor = ConsoleColor.Green;
			else
				Console.ForegroundColor = ConsoleColor.Red;
			
			
			Console.WriteLine("Is Client Authenticated?: {0} \n", _auth_status);
			Console.ResetColor ();
			
			// The client checks the server final message, which completes mutual authentication.
			bool _server_auth_status = _client_auth_object.VerifyServerSignature (scram_message);
			
			if (_server_auth_status)
				Console.ForegroundColor = ConsoleColor.Green;
			else
				Console.ForegroundColor = ConsoleColor.Red;
			
			Console.WriteLine("Is Server Authenticated?: {0} \n", _server_auth_status);	
			Console.ResetColor (); 
		}

		/// <summary>
		/// Used both for the server config and for the client's connection.
		/// </summary>
		private int _port_num = 4096;
		private SCRAMSha1TestServer _SCRAMSha1Test_server;

	}
}
