using System;
using SuperSocket.SocketBase.Command;
using SuperSocket.Common;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Protocol;
using System.Collections.Generic;


namespace SCRAMSha1Test
{
	public class ScramCommand : CommandBase<SCRAMSha1TestSession, StringRequestInfo>
	{
		public ScramCommand ()
		{

		}

		public override void ExecuteCommand (SCRAMSha1TestSession session, StringRequestInfo requestInfo)
		{
			// The message, password and session object are kept per call, because sessions run on threads of their own.
			ScramObject _scram_object = null;
			string _scram_message = string.Empty;
			string _password = string.Empty;

			if (_filter_markers == null)
				_filter_markers = new FilterMarkers ();

			// The framing markers are stripped before the body is parsed as a SCRAM message.
			_scram_message = _filter_markers.Decap (requestInfo.Body);

			// State is kept per session ID, because one command instance serves every connection;
			// the map is locked, since the sessions may send their first messages at the same time.
			lock (_session_objects_lock)
				_scram_object = GetSessionObject (session.SessionID);


			if (_scram_object.GetScramState () == SCRAMState.STATE.AWAITING_CLIENT_FIRST_MESSAGE) {

				// SASL SCRAM-SHA-1 - Server takes the client first messsage 
				_scram_object.SetAuthObject (new SASL.ScramSha1.ScramSha1 (SASL.ScramSha1.USER_MODE.SERVER, _scram_message));

				// Get the passwod for the user
				_password = GetPassword(_scram_object.GetAuthObject ().GetUserName ());

				// The password is masked so it never appears on the console.
				Console.WriteLine ("User Name: {0}   Password: {1} \n", _scram_object.GetAuthObject ().GetUserName (), "********");


				// SASL SCRAM -SHA-1 - let the server generate the server first message
				_scram_message = _scram_object.GetAuthObject ().GetServerFirstMessage (_password);					
	
				// An empty server first message leaves the state unchanged, so the next message
				// from this client is again treated as a first message.
				if (string.IsNullOrEmpty (_scram_message)) {
					Console.WriteLine ("ExecuteCommand: SCRAM internal error \n");
					return;
				} else {
					Console.WriteLine ("Sending server first message to client\n");
					session.Send (_filter_markers.Encap (_scram_message));
					Console.WriteLine ("Waiting for client final message... \n");
					// The state advances only after the reply is sent, so a client final message
					// is accepted only after a first exchange.
					_scram_object.SetScramState (SCRAMState.STATE.AWAITING_CLIENT_LAST_MESSAGE);
				}
			} else if (_scram_object.GetScramState () == SCRAMState.STATE.AWAITING_CLIENT_LAST_MESSAGE) {				
				Console.WriteLine ("Got client final message \n");
				bool _client_is_authenticated = false;

				// SASL SCRAM-SHA-1 - let the server generate the final message
				_scram_message = _scram_object.GetAuthObject ().GetServerFinalMessage (_scram_message,out _client_is_authenticated);
				if (_client_is_authenticated)
					Console.ForegroundColor = ConsoleColor.Green;
				else
					Console.ForegroundColor = ConsoleColor.Red;


				Console.WriteLine ("Is client authenticated? {0} \n", _client_is_authenticated);
				Console.ResetColor ();

				if (string.IsNullOrEmpty (_scram_message)) {
					Console.WriteLine ("ExecuteCommand: SCRAM internal error \n");
					return;
				} else {
					Console.WriteLine ("Sending server final message to client\n");
					session.Send (_filter_markers.Encap (_scram_message));
					// After the final message the session accepts no further SCRAM messages, since
					// INVALID matches neither branch.
					_scram_object.SetScramState (SCRAMState.STATE.INVALID);
				}
			}
		}

		private void InitSessionObjects(){
			if (_session_objects == null)
				_session_objects = new Dictionary<string, ScramObject> ();
		}
			
		
		private ScramObject GetSessionObject(string session_id){
			InitSessionObjects ();

			// The first message from a session creates its entry; entries are never removed here.
			if (_session_objects.ContainsKey (session_id)) {
				return _session_objects [session_id];
			} else {
				ScramObject _scram_object = new ScramObject ();
				_session_objects.Add (session_id, _scram_object);
				return _session_objects [session_id];

			} 
		}




		private string GetPassword(string user_name){
			return "<scram-test-password>";
		}

		private FilterMarkers _filter_markers = null;
		private Dictionary<string, ScramObject> _session_objects = null;
		private readonly object _session_objects_lock = new object ();
	}

}
