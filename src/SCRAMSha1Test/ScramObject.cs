/*
 * Holds one session's step in the SCRAM exchange together with its server-side ScramSha1 object,
 * which ScramCommand reads and updates on each request.
 */
namespace SCRAMSha1Test
{
	class ScramObject
	{
		public  void SetScramState(SCRAMState.STATE scram_state){	        
			_current_state = scram_state;
		}

		public  void SetAuthObject(SASL.ScramSha1.ScramSha1 auth_object){
			_auth_object = auth_object;
		}

		public  SCRAMState.STATE GetScramState(){
			return _current_state;
		}

		public  SASL.ScramSha1.ScramSha1 GetAuthObject(){
			return _auth_object;
		
		}
		
		/// <summary>
		/// New sessions start here, so their first request is handled as the client first message.
		/// </summary>
		private SCRAMState.STATE _current_state = SCRAMState.STATE.AWAITING_CLIENT_FIRST_MESSAGE;
		private SASL.ScramSha1.ScramSha1 _auth_object = null;

	}
}
