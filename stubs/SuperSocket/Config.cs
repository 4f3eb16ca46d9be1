// Stand-in for SuperSocket 1.6 (SuperSocket.SocketBase.Config): the server settings that MainClass sets.
namespace SuperSocket.SocketBase.Config
{
    public class CertificateConfig
    {
        public string FilePath { get; set; }
        public string Password { get; set; }
    }

    public interface IServerConfig
    {
        int Port { get; }
        string Ip { get; }
        int MaxConnectionNumber { get; }
        SocketMode Mode { get; }
        string Name { get; }
        string Security { get; }
        CertificateConfig Certificate { get; }
    }

    public class ServerConfig : IServerConfig
    {
        public int Port { get; set; }
        public string Ip { get; set; }
        /// <summary>
        /// Unset, this is 0 in the stub, so every session is refused; SuperSocket's ServerConfig
        /// defaults it to 100.
        /// </summary>
        public int MaxConnectionNumber { get; set; }
        public SocketMode Mode { get; set; }
        public string Name { get; set; }
        public string Security { get; set; }
        public CertificateConfig Certificate { get; set; }
    }
}
