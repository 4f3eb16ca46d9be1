/*
 * Application server whose sessions read requests through DataReceiveFilter, created by
 * SuperSocket's default filter factory.
 */
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Protocol;

namespace SCRAMSha1Test
{
	public class SCRAMSha1TestServer : AppServer<SCRAMSha1TestSession, StringRequestInfo>
	{
		public SCRAMSha1TestServer() : base(new DefaultReceiveFilterFactory<DataReceiveFilter, StringRequestInfo>())
		{

		}				
	}
}
