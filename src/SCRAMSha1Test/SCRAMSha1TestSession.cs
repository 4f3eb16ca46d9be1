using System;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Protocol;

namespace SCRAMSha1Test
{        
    /// <summary>
    /// Server-side SuperSocket session; it only logs connects and disconnects and replies to
    /// unknown or failing requests.
    /// </summary>
    public class SCRAMSha1TestSession : AppSession<SCRAMSha1TestSession>
    {
        /// <summary>
        /// A new session is created/Session is Connected
        /// </summary>
        protected override void OnSessionStarted()
        {
            Console.WriteLine("Server:Client connected from IP Address: {0} and Port: {1} \n",base.RemoteEndPoint.Address, base.RemoteEndPoint.Port);
            Console.WriteLine("Waiting for client first message... \n");
        }

        /// <summary>
        /// Handle corrupted socket data/request from client
        /// </summary>
        /// <param name="requestInfo"></param>
        protected override void HandleUnknownRequest(StringRequestInfo requestInfo)
        {
            // Sent without the SCRAMSha1Test markers, so the client's Decap returns empty and
            // ignores it.
            this.Send("Unknow request");
        }

        /// <summary>
        /// Handle an unhandled exception during socket client server comms
        /// </summary>
        /// <param name="e"></param>
        protected override void HandleException(Exception e)
        {
            // Send formats e.Message into the placeholder; this reply carries no markers either.
            this.Send("Application error: {0}", e.Message);
        }
        /// <summary>
        /// Client Disconnect event handler
        /// </summary>
        /// <param name="reason"></param>
        protected override void OnSessionClosed(CloseReason reason)
        {
            Console.WriteLine("Client with IP Address: {0} on Port: {1} disconnected \n", base.RemoteEndPoint.Address, base.RemoteEndPoint.Port);
        }        
    }
}
