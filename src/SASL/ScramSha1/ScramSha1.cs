/*
 * Carries out one SASL SCRAM-SHA-1 exchange from either side. A client instance builds the client
 * first message, turns the server first message into the client final message with its proof, and
 * then checks the server's signature. A server instance parses the client first message in its
 * constructor, answers with nonce, salt and iteration count, then checks the proof and returns its
 * signature. Both sides reach ComputeKeys, which derives the salted password with Hi and builds
 * the AuthMessage from strings stored by earlier calls, so the calls must come in protocol order
 * on one instance. The static UseTestVectors switch swaps random nonces and salt for fixed values
 * in every instance.
 */
using System;
using System.Linq;
using System.Security.Cryptography; //for all crypto stuff!
using System.Text;

namespace SASL.ScramSha1
{
    //SASL SCRAM-SHA-1 (RFC 5802) for one side of one exchange: USER_MODE.CLIENT or USER_MODE.SERVER
    public class ScramSha1
    {
        //RFC 5802 section 5 example values, used while UseTestVectors(true) is in force
        const string TEST_CLIENT_NONCE = "fyko+d2lbbFgONRv9qkxdawL";
        const string TEST_SERVER_NONCE = "3rfcNHYJY1ZVvWVs7j";
        const string TEST_SALT = "QSXCR+Q6sek8bf92";
        const int ITERATION_COUNT = 4096;
        const string GS2_HEADER = "n,,"; //no channel binding, no authzid

        /// <summary>
        /// Static, so one call to UseTestVectors changes every instance in the process, including
        /// ones made earlier, since it is read only when a nonce or salt is created.
        /// </summary>
        static bool _use_test_vectors = false;

        USER_MODE _user_mode = USER_MODE.INVALID;
        string _user_name = string.Empty;
        string _password = string.Empty;
        /// <summary>
        /// Set only on the server side, from the parsed client first message; the client always
        /// uses GS2_HEADER, and the server compares the c= attribute with this header in base64.
        /// </summary>
        string _gs2_header = string.Empty;
        string _client_nonce = string.Empty;
        /// <summary>
        /// On the server, still empty means the constructor could not parse the client first
        /// message, and GetServerFirstMessage then gives empty.
        /// </summary>
        string _client_first_message_bare = string.Empty;
        /// <summary>
        /// Becomes part of the AuthMessage; the client stores it only after accepting it, the
        /// server when building it, and GetServerFinalMessage requires it.
        /// </summary>
        string _server_first_message = string.Empty;
        byte[] _salted_password = null;
        byte[] _server_signature = null;

        public static void UseTestVectors(bool use_test_vectors)
        {
            _use_test_vectors = use_test_vectors;
        }

        //Client
        public ScramSha1(USER_MODE user_mode, string user_name, string password)
        {
            _user_mode = user_mode;
            // Null becomes empty so the escaping Replace calls in GetClientFirstMessage have a
            // string to work on.
            _user_name = user_name ?? string.Empty;
            _password = password ?? string.Empty;
        }

        //Server: takes the client first message; one that does not parse leaves the user name empty
        public ScramSha1(USER_MODE user_mode, string client_first_message)
        {
            _user_mode = user_mode;
            if (string.IsNullOrEmpty(client_first_message))
                return;

            //gs2-header: cbind flag, authzid, then client-first-message-bare: n=<user>,r=<nonce>
            string[] _parts = client_first_message.Split(',');
            // For "n,,n=user,r=fyko+d2lbbFgONRv9qkxdawL" the split gives "n", "", "n=user" and the
            // nonce attribute; a "p" flag or fewer than four parts ends parsing with user name,
            // nonce and bare message left empty.
            if (_parts.Length < 4 || (_parts[0] != "n" && _parts[0] != "y"))
                return;
            string _user = GetAttribute(_parts[2], 'n');
            string _nonce = GetAttribute(_parts[3], 'r');
            if (string.IsNullOrEmpty(_user) || string.IsNullOrEmpty(_nonce))
                return;

            // =2C is undone before =3D: the escaped name "=3D2C", which stands for the text "=2C",
            // correctly ends as "=2C", while undoing =3D first would turn that "=2C" into a comma.
            _user_name = _user.Replace("=2C", ",").Replace("=3D", "=");
            _client_nonce = _nonce;
            _gs2_header = _parts[0] + "," + _parts[1] + ",";
            // For "n,," the rebuilt header is three characters long, so the bare message is
            // everything after it exactly as the client sent it, which the AuthMessage needs byte
            // for byte.
            _client_first_message_bare = client_first_message.Substring(_gs2_header.Length);
        }

        public string GetUserName()
        {
            return _user_name;
        }

        #region Client

        public string GetClientFirstMessage()
        {
            if (_user_mode != USER_MODE.CLIENT)
                return string.Empty;

            // Each call makes a new nonce and bare message, so a server first message answering an
            // earlier call no longer passes the nonce check in GetClientFinalMessage.
            _client_nonce = _use_test_vectors ? TEST_CLIENT_NONCE : CreateNonce();
            // '=' is escaped before ',', so "a,b=c" becomes "a,b=3Dc" and then "a=2Cb=3Dc"; the
            // other order would escape the '=' of "=2C" a second time.
            _client_first_message_bare = "n=" + _user_name.Replace("=", "=3D").Replace(",", "=2C") + ",r=" + _client_nonce;
            return GS2_HEADER + _client_first_message_bare;
        }

        //Takes the server first message r=<nonce>,s=<salt>,i=<count>; empty when it does not parse
        public string GetClientFinalMessage(string server_first_message)
        {
            // An empty client nonce means GetClientFirstMessage has not run yet on this instance.
            if (_user_mode != USER_MODE.CLIENT || string.IsNullOrEmpty(_client_nonce) || string.IsNullOrEmpty(server_first_message))
                return string.Empty;

            string[] _parts = server_first_message.Split(',');
            if (_parts.Length < 3)
                return string.Empty;
            string _nonce = GetAttribute(_parts[0], 'r');
            byte[] _salt = FromBase64(GetAttribute(_parts[1], 's'));
            int _iteration_count;
            // The combined nonce must begin with this client's nonce, the salt must be valid
            // base64 and the count a positive integer; attributes must come in the order r, s, i,
            // and any after the third are ignored.
            if (_nonce == null || !_nonce.StartsWith(_client_nonce, StringComparison.Ordinal) || _salt == null
                || !int.TryParse(GetAttribute(_parts[2], 'i'), out _iteration_count) || _iteration_count < 1)
                return string.Empty;

            // Stored only after every check passes, since ComputeKeys puts it into the
            // AuthMessage.
            _server_first_message = server_first_message;
            // The c= value is the fixed GS2 header in base64, which the server checks against the
            // header it parsed.
            string _client_final_without_proof = "c=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(GS2_HEADER)) + ",r=" + _nonce;
            byte[] _client_key, _stored_key;
            string _auth_message = ComputeKeys(_salt, _iteration_count, _client_final_without_proof, out _client_key, out _stored_key);
            // ClientProof = ClientKey XOR HMAC(StoredKey, AuthMessage); the server undoes the XOR
            // with the same signature to recover ClientKey.
            byte[] _client_proof = Xor(_client_key, Hmac(_stored_key, _auth_message));
            return _client_final_without_proof + ",p=" + Convert.ToBase64String(_client_proof);
        }

        //True only when the server final message holds v=<the server signature of this exchange>
        public bool VerifyServerSignature(string server_final_message)
        {
            if (_user_mode != USER_MODE.CLIENT || _server_signature == null || string.IsNullOrEmpty(server_final_message))
                return false;

            // Only the first attribute is read; a reply such as "e=invalid-proof" has no v
            // attribute, so FromBase64 gets null and the result is false.
            byte[] _signature = FromBase64(GetAttribute(server_final_message.Split(',')[0], 'v'));
            return _signature != null && _signature.SequenceEqual(_server_signature);
        }

        #endregion Client

        #region Server

        //Gives r=<client nonce><server nonce>,s=<salt>,i=<count>; empty when the client first message did not parse
        public string GetServerFirstMessage(string password)
        {
            if (_user_mode != USER_MODE.SERVER || string.IsNullOrEmpty(_client_first_message_bare))
                return string.Empty;

            _password = password ?? string.Empty;
            // A new 16-byte salt on every call, so keys are derived from the plain password each
            // time rather than from a stored salted password.
            string _salt = _use_test_vectors ? TEST_SALT : Convert.ToBase64String(RandomBytes(16));
            string _server_nonce = _use_test_vectors ? TEST_SERVER_NONCE : CreateNonce();
            // With test vectors this gives
            // "r=fyko+d2lbbFgONRv9qkxdawL3rfcNHYJY1ZVvWVs7j,s=QSXCR+Q6sek8bf92,i=4096".
            _server_first_message = "r=" + _client_nonce + _server_nonce + ",s=" + _salt + ",i=" + ITERATION_COUNT;
            return _server_first_message;
        }

        //Gives v=<server signature> when the client proof is right, else an RFC 5802 server error e=<value>
        public string GetServerFinalMessage(string client_final_message, out bool is_authenticated)
        {
            // Set first so every early return reports not authenticated.
            is_authenticated = false;
            if (_user_mode != USER_MODE.SERVER || string.IsNullOrEmpty(_server_first_message))
                return string.Empty;
            if (string.IsNullOrEmpty(client_final_message))
                return "e=other-error";

            //c=<channel binding>,r=<nonce>[,extensions],p=<proof>: the proof is the last attribute
            int _proof_start = client_final_message.LastIndexOf(",p=", StringComparison.Ordinal);
            string[] _parts = client_final_message.Split(',');
            if (_proof_start < 0 || _parts.Length < 3)
                return "e=invalid-encoding";
            if (GetAttribute(_parts[0], 'c') != Convert.ToBase64String(Encoding.UTF8.GetBytes(_gs2_header)))
                return "e=channel-bindings-dont-match";
            string[] _server_parts = _server_first_message.Split(',');
            // The nonce must equal the full client-plus-server nonce of the server first message;
            // a missing r attribute gives null, and the resulting "r=" never matches.
            if ("r=" + GetAttribute(_parts[1], 'r') != _server_parts[0])
                return "e=other-error";

            byte[] _client_key, _stored_key;
            // The salt is read back from this server's own first message, which it wrote in
            // base64, and the count is the constant it sent.
            string _auth_message = ComputeKeys(Convert.FromBase64String(GetAttribute(_server_parts[1], 's')), ITERATION_COUNT,
                                               client_final_message.Substring(0, _proof_start), out _client_key, out _stored_key);

            //ClientKey = ClientProof XOR ClientSignature, and H(ClientKey) must be StoredKey
            byte[] _client_proof = FromBase64(client_final_message.Substring(_proof_start + 3));
            byte[] _client_signature = Hmac(_stored_key, _auth_message);
            // The length check keeps Xor from indexing past the signature when the proof is
            // longer; a valid proof XORed with the signature gives ClientKey, whose SHA-1 hash
            // must equal StoredKey.
            if (_client_proof == null || _client_proof.Length != _client_signature.Length
                || !Sha1(Xor(_client_proof, _client_signature)).SequenceEqual(_stored_key))
                return "e=invalid-proof";

            is_authenticated = true;
            return "v=" + Convert.ToBase64String(_server_signature);
        }

        #endregion Server

        #region Keys

        //Keys as RFC 5802 section 3 defines them; keeps the server signature, gives the AuthMessage
        string ComputeKeys(byte[] salt, int iteration_count, string client_final_without_proof, out byte[] client_key, out byte[] stored_key)
        {
            // Runs on both sides with the same password, salt and count; a difference in any of
            // them, or in any byte of the three joined AuthMessage parts, makes the proof fail.
            _salted_password = Hi(Encoding.UTF8.GetBytes(_password), salt, iteration_count);
            string _auth_message = _client_first_message_bare + "," + _server_first_message + "," + client_final_without_proof;
            client_key = Hmac(_salted_password, "Client Key");
            stored_key = Sha1(client_key);
            _server_signature = Hmac(Hmac(_salted_password, "Server Key"), _auth_message);
            return _auth_message;
        }

        //Hi(str, salt, i) = U1 XOR U2 XOR ... XOR Ui, with U1 = HMAC(str, salt + INT(1)) and Uk = HMAC(str, Uk-1)
        static byte[] Hi(byte[] str, byte[] salt, int iteration_count)
        {
            using (HMACSHA1 _hmac = new HMACSHA1(str))
            {
                // The salt is followed by INT(1), the integer 1 as four big-endian bytes, to form
                // the first HMAC input.
                byte[] _u = _hmac.ComputeHash(salt.Concat(new byte[] { 0, 0, 0, 1 }).ToArray());
                byte[] _result = _u;
                // The loop adds iteration_count - 1 rounds, so a count of 4096 costs 4096 HMAC
                // computations in all, and a count of 1 returns U1.
                for (int i = 1; i < iteration_count; i++)
                {
                    _u = _hmac.ComputeHash(_u);
                    _result = Xor(_result, _u);
                }
                return _result;
            }
        }

        static byte[] Hmac(byte[] key, string data)
        {
            using (HMACSHA1 _hmac = new HMACSHA1(key))
                return _hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
        }

        static byte[] Sha1(byte[] data)
        {
            using (SHA1 _sha1 = SHA1.Create())
                return _sha1.ComputeHash(data);
        }

        static byte[] Xor(byte[] a, byte[] b)
        {
            // The result has the length of a, and b is read at the same indexes, so b must be at
            // least as long.
            byte[] _result = new byte[a.Length];
            for (int i = 0; i < a.Length; i++)
                _result[i] = (byte)(a[i] ^ b[i]);
            return _result;
        }

        #endregion Keys

        #region Helpers

        //The value of "<name>=<value>", or null when the attribute has another name
        static string GetAttribute(string attribute, char name)
        {
            // GetAttribute("r=abc", 'r') gives "abc" and GetAttribute("s=abc", 'r') gives null;
            // callers treat null as a parse failure.
            if (attribute.Length < 2 || attribute[0] != name || attribute[1] != '=')
                return null;
            return attribute.Substring(2);
        }

        /// <summary>
        /// Null and malformed base64 both give null instead of throwing, so parse checks test for
        /// null alone.
        /// </summary>
        static byte[] FromBase64(string value)
        {
            if (value == null)
                return null;
            try
            {
                return Convert.FromBase64String(value);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        static string CreateNonce()
        {
            // 18 is a multiple of 3, so the base64 text has no '=' padding.
            return Convert.ToBase64String(RandomBytes(18)); //24 printable characters, never ','
        }

        static byte[] RandomBytes(int count)
        {
            byte[] _bytes = new byte[count];
            using (RandomNumberGenerator _rng = RandomNumberGenerator.Create())
                _rng.GetBytes(_bytes);
            return _bytes;
        }

        #endregion Helpers
    }
}
