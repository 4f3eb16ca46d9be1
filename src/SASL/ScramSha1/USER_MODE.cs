using System.Security.Cryptography; //for all crypto stuff!

namespace SASL.ScramSha1
{
    /// <summary>
    /// Default shares INVALID's value; the zero value of this enum is SERVER.
    /// </summary>
    public enum USER_MODE { SERVER, CLIENT, INVALID, Default = INVALID }
}
