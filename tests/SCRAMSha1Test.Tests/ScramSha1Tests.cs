/*
 * Exercises ScramSha1 from both sides in one process. The RFC 5802 example exchange must reproduce
 * every message exactly, a wrong password must end in a server error the client rejects, non-SCRAM
 * input must give empty messages, and a random exchange with ',' and '=' in the user name must
 * authenticate both ways. Each test drives the instances in the order the protocol needs: client
 * first, server first, client final, server final, then the client's signature check.
 */
using SASL.ScramSha1;
using Xunit;

// UseTestVectors and Console are process-wide: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SCRAMSha1Test.Tests
{
    public class ScramSha1Tests
    {
        [Fact]
        public void RfcTestVectorsExchangeGivesTheRfcMessages()
        {
            // Turned on before the client is created and off in finally, so later tests again get
            // random nonces and salt.
            ScramSha1.UseTestVectors(true);
            try
            {
                ScramSha1 _client = new ScramSha1(USER_MODE.CLIENT, "user", "pencil");
                string _client_first = _client.GetClientFirstMessage();
                Assert.Equal("n,,n=user,r=fyko+d2lbbFgONRv9qkxdawL", _client_first);

                ScramSha1 _server = new ScramSha1(USER_MODE.SERVER, _client_first);
                Assert.Equal("user", _server.GetUserName());
                string _server_first = _server.GetServerFirstMessage("pencil");
                Assert.Equal("r=fyko+d2lbbFgONRv9qkxdawL3rfcNHYJY1ZVvWVs7j,s=QSXCR+Q6sek8bf92,i=4096", _server_first);

                string _client_final = _client.GetClientFinalMessage(_server_first);
                // The proof depends on the salted password, every earlier message and the c value
                // built from the GS2 header, so this one check covers Hi, the keys and the
                // AuthMessage together.
                Assert.Equal("c=biws,r=fyko+d2lbbFgONRv9qkxdawL3rfcNHYJY1ZVvWVs7j,p=v0X8v3Bz2T0CJGbJQyF0X+HI4Ts=", _client_final);

                bool _is_authenticated;
                string _server_final = _server.GetServerFinalMessage(_client_final, out _is_authenticated);
                Assert.Equal("v=rmF9pqV8S7suAoZWja4dJRkFsKQ=", _server_final);
                Assert.True(_is_authenticated);
                Assert.True(_client.VerifyServerSignature(_server_final));
            }
            finally
            {
                ScramSha1.UseTestVectors(false);
            }
        }

        [Fact]
        public void WrongPasswordGetsAServerErrorAndNoServerSignature()
        {
            ScramSha1 _client = new ScramSha1(USER_MODE.CLIENT, "user", "wrong");
            ScramSha1 _server = new ScramSha1(USER_MODE.SERVER, _client.GetClientFirstMessage());
            // The server derives keys from "pencil" and the client from "wrong", so nonces and
            // channel binding match and only the proof check can fail.
            string _client_final = _client.GetClientFinalMessage(_server.GetServerFirstMessage("pencil"));

            bool _is_authenticated;
            string _server_final = _server.GetServerFinalMessage(_client_final, out _is_authenticated);

            Assert.False(_is_authenticated);
            Assert.StartsWith("e=", _server_final);
            // An e= reply carries no v attribute, so the client never accepts it.
            Assert.False(_client.VerifyServerSignature(_server_final));
        }

        [Fact]
        public void NonScramInputGivesEmptyMessages()
        {
            ScramSha1 _client = new ScramSha1(USER_MODE.CLIENT, "user", "pencil");
            _client.GetClientFirstMessage();
            // a nonce that the client did not send, and no SCRAM at all
            Assert.Equal(string.Empty, _client.GetClientFinalMessage("r=someoneelse3rfcNHYJY1ZVvWVs7j,s=QSXCR+Q6sek8bf92,i=4096"));
            Assert.Equal(string.Empty, _client.GetClientFinalMessage("Unknow request"));

            // The text holds no comma, so it splits into one part, fewer than four; the
            // constructor leaves the bare message empty and the server has nothing to answer.
            ScramSha1 _server = new ScramSha1(USER_MODE.SERVER, "Unknow request");
            Assert.Equal(string.Empty, _server.GetServerFirstMessage("pencil"));
        }

        [Fact]
        public void RandomExchangeAuthenticatesAndCarriesAnEscapedUserName()
        {
            ScramSha1 _client = new ScramSha1(USER_MODE.CLIENT, "a,b=c", "pencil");
            string _client_first = _client.GetClientFirstMessage();
            Assert.StartsWith("n,,n=a=2Cb=3Dc,r=", _client_first);
            // A second client for the same user gets a different first message because test
            // vectors are off and each nonce is random.
            Assert.NotEqual(_client_first, new ScramSha1(USER_MODE.CLIENT, "a,b=c", "pencil").GetClientFirstMessage());

            ScramSha1 _server = new ScramSha1(USER_MODE.SERVER, _client_first);
            Assert.Equal("a,b=c", _server.GetUserName());
            string _client_final = _client.GetClientFinalMessage(_server.GetServerFirstMessage("pencil"));

            bool _is_authenticated;
            string _server_final = _server.GetServerFinalMessage(_client_final, out _is_authenticated);
            Assert.True(_is_authenticated);
            Assert.True(_client.VerifyServerSignature(_server_final));
        }
    }
}
