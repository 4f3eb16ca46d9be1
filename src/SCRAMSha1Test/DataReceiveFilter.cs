/*
 * Splits incoming bytes into requests framed by the UTF-8 encoded start and end markers, and turns
 * each framed span into a UTF-8 string request.
 */
using System.Text;
using SuperSocket.SocketBase.Protocol;
using SuperSocket.Facility.Protocol;

namespace SCRAMSha1Test
{
	class DataReceiveFilter : BeginEndMarkReceiveFilter<StringRequestInfo>
	{
		
		public DataReceiveFilter() : base(_begin_mark, _end_mark)
		{

		}
		
		protected override StringRequestInfo ProcessMatchedRequest(byte[] readBuffer, int offset, int length)
		{
			// Every request gets the key ScramCommand, so one command handler receives them all;
			// no parameters are parsed.
			return new StringRequestInfo("ScramCommand", Encoding.UTF8.GetString(readBuffer, offset, length), null);
		}

		private static readonly byte[] _begin_mark = Encoding.UTF8.GetBytes (FilterMarkers.START_MARKER);
		private static readonly byte[] _end_mark = Encoding.UTF8.GetBytes (FilterMarkers.END_MARKER);
	}
}
