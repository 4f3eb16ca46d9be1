// Stand-in for SuperSocket 1.6 (SuperSocket.SocketBase.Command): a command that runs the requests whose Key is its Name.
using SuperSocket.SocketBase.Protocol;

namespace SuperSocket.SocketBase.Command
{
    public abstract class CommandBase<TAppSession, TRequestInfo>
        where TAppSession : AppSession<TAppSession, TRequestInfo>, new()
        where TRequestInfo : class, IRequestInfo
    {
        public virtual string Name
        {
            get { return GetType().Name; }
        }

        public abstract void ExecuteCommand(TAppSession session, TRequestInfo requestInfo);
    }
}
