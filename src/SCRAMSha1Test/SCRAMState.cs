/*
 * Steps of a SCRAM exchange; Default equals INVALID, the value set after the server's final
 * message.
 */
namespace SCRAMSha1Test
{
	public class SCRAMState
	{
		public SCRAMState ()
		{
		}

		public enum STATE : int
		{
			AWAITING_CLIENT_FIRST_MESSAGE = 0,
			AWAITING_SERVER_FIRST_MESSAGE = 1,
			AWAITING_CLIENT_LAST_MESSAGE = 2,
			AWAITING_SERVER_LAST_MESSAGE = 3,
			INVALID = 4,
			Default = 4
		};



	}
}
