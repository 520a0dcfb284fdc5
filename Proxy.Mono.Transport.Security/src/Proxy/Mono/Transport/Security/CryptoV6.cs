/*
 * Sets up an encrypted client-server session. A Diffie-Hellman exchange carries each side's public
 * key and random: the server's in dhInitiate_V6 and the client's in dhRespond_V6. The resulting
 * pre-master secret goes through a TLS 1.0 style PRF to a master secret and then six equal-size
 * keys. The server calls InitializeServerSession then FinalizeServerSession, and the client calls
 * an InitializeClientSession overload then FinalizeClientSession; Encrypt and Decrypt only have
 * cipher objects after finalization. Suites are two-character names packed into ushorts, and the
 * agreed suite fixes the derived key size. Optional password credentials are an HMAC keyed with a
 * derived key, and a separate NTLMv2 path delegates to an SSPI provider or a built-in NTLMv2
 * object.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using Mono.Security.Cryptography;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.PrxException;




namespace Proxy.Mono.Transport.Security {
    //  Client-server data encryption
    //
    //  This modlue is based on Mono.Security.Protocol.Tls module.
    //  We took TLS implementation from the module, and decided to write our own.
    //  While we could use TLS, we thought it might be not a good idea to use it, as it is an industry standard.
    //  
    //  So the main aim of this module is to hide our implementation from potential hackers as much as possible.
    //  That's why IE, FF and Chrome security scope is not sufficient here.

    //  We take more from TLS, just to know what to expect. But in our implementation we will use custom constants, protocols
    //  and sequences.

    public class CryptoV6 : ICryptoV6 {

        /// <summary>
        /// Either factory may be null. A null DH factory makes the session use
        /// DiffieHellmanManaged, and a null SSPI factory makes NTLMv2Initialize fall back to the
        /// built-in NTLMv2 class.
        /// </summary>
        public CryptoV6(IDiffieHellmanPrxFactory diffieHellmanPrxFactory, ISSPIProviderFactory sspiFactory) {
            DiffieHellmanPrxFactory = diffieHellmanPrxFactory;
            sspi_provider_factory_  = sspiFactory;

            IsInitalized = false;
            IsFinalized = false;
            IsServer = false;
            // There is no suite and the key size is zero until SetAgreedEncryptionSuite runs, so
            // deriving keys before then yields empty key arrays.
            AgreedEncSuite = encryptionTypeNone;
            EncryptionKeySize = 0;
        }

        //  Public interface
        public uint MinCnVersion { get { return MIN_CN_VERSION; } }
        /// <summary>
        /// Both bounds return the same constant, so 3 is the only version in range.
        /// </summary>
        public uint MaxCnVersion { get { return CURRENT_CN_VERSION; } }

        /// <summary>
        /// Throws on a second call. IsInitalized is set only after every step has succeeded, so a
        /// call that throws midway leaves the flag false.
        /// </summary>
        public void InitializeServerSession(out dhInitiate_V6 dh_initiate, out ushort[] preffered_encryption_suites) {
            // Init does not depend on previous state
            // Previously initalized session parameters will be overwritten

            if (IsInitalized) throw new ProxySecurityException("Server Session is already initialized.");
            IsServer = true;

            // set suites
            var wordArray = GetPrefferedEncryptionSuitesAsWORDs();
            // The list sent to the client follows this side's own preference order, encoded as
            // GetPrefferedEncryptionSuitesAsWORDs describes.
            preffered_encryption_suites = new ushort[wordArray.Length];
            Array.Copy(wordArray, preffered_encryption_suites, wordArray.Length);
            
            // Parameter setup
            if (null != DiffieHellmanPrxFactory) {
                DiffieHellmanPrx = DiffieHellmanPrxFactory.Create();
                // The server always uses the fixed modulus and generator stored below, while the
                // client uses whatever p and g arrive in dh_initiate.
                DiffieHellmanPrx.Init(dhCrypto2048_p, dhCrypto2048_g, 0);
            }
            else {
                dhm_ = new DiffieHellmanManaged(dhCrypto2048_p, dhCrypto2048_g, 0, false);
            }

            // Now Generate Key Exchange Data, and do not change dh parameters anymore
            local_random_ = new byte[const_iExchangeRandomSize];
            // Fills 32 random bytes with no zero byte. On both ends they become the server random
            // in the PRF seeds.
            random_.GetNonZeroBytes(local_random_);
            dh_initiate = new dhInitiate_V6();
            // The clones keep a caller that edits the returned message from changing the static
            // group parameters or this session's random.
            dh_initiate.p = (byte[])dhCrypto2048_p.Clone();
            dh_initiate.g = (byte[])dhCrypto2048_g.Clone();
            dh_initiate.public_key = (DiffieHellmanPrx != null) ? DiffieHellmanPrx.CreateKeyExchange() : dhm_.CreateKeyExchange();
            dh_initiate.random = (byte[])local_random_.Clone();

            IsInitalized = true;
        }

        /// <summary>
        /// Order matters here. The suite must be set first so that EncryptionKeySize is known when
        /// keys are derived. Keys must be derived before the password check, because the HMAC is
        /// keyed with server_session_key_.
        /// </summary>
        public void FinalizeServerSession(dhRespond_V6 dh_response, dhCredentials_V6 dh_credentials, ushort agreed_enc_suite, string password, out bool accepted) {
            if (false == IsInitalized) throw new ProxySecurityException("Session is not initialized.");
            if (IsFinalized) throw new ProxySecurityException("Session is already finalized.");
            if (false == IsServer) throw new ProxySecurityException("Wrong session type.");

            if (false == SetAgreedEncryptionSuite(agreed_enc_suite)) throw new ProxySecurityException("Wrong encryption type.");

            // Combines the client's public value with this side's private DH state to get the
            // shared pre-master secret, which is the PRF secret for the master secret.
            byte[] pre_master_secret = (DiffieHellmanPrx != null) ? DiffieHellmanPrx.DecryptKeyExchange(dh_response.public_key) : dhm_.DecryptKeyExchange(dh_response.public_key);
            
            // dispose of generated DH values
            if (DiffieHellmanPrx != null && DiffieHellmanPrx is IDisposable) {
                (DiffieHellmanPrx as IDisposable).Dispose();
                DiffieHellmanPrx = null;
            }
            else if (dhm_ != null) {
                dhm_.Dispose();
                dhm_ = null;
            }

            // On the server the peer random is the client random. ServerRandom and ClientRandom
            // map local and peer by role, so both ends build identical seeds.
            peer_random_ = (byte[])dh_response.random.Clone();

            ComputeKeysFromDH(pre_master_secret);

            // A wrong password only sets accepted to false. The ciphers are still built and the
            // session is still marked finalized below.
            accepted = CheckSimplePasswordCredentials(dh_credentials.hmac, dh_credentials.random, password);

            // create enc/dec alg object
            InstantiateEncSuite();

            IsFinalized = true;
        }

        /// <summary>
        /// Client side of the exchange in one step. It picks a suite from the server's list,
        /// answers the server's public key with its own and a fresh random, and derives every key
        /// at once. AgreeOnSuite also records the suite and key size, and ComputeKeysFromDH depends
        /// on that side effect.
        /// </summary>
        public void InitializeClientSession(
                dhInitiate_V6               dh_initiate,
                string                      preffered_enc_suites,
                out dhRespond_V6            dh_response,
                out ushort                  agreed_enc_suite) {

            // If one of parameters does not meet security demand, this part will crash (not Init part compeletely, but l1 and l2
            // likely), as there will be no common secure parameters to use for the exchange.

            if (IsInitalized) throw new ProxySecurityException("Client Session is already initialized.");
            IsServer = false;

            agreed_enc_suite = AgreeOnSuite(preffered_enc_suites);
            // Zero means that none of the offered names appears in this side's own list.
            if (0 == agreed_enc_suite) throw new ProxySecurityException("Wrong encryption type.");

            // Parameter setup
            if (null != DiffieHellmanPrxFactory) {
                DiffieHellmanPrx = DiffieHellmanPrxFactory.Create();
                DiffieHellmanPrx.Init(dh_initiate.p, dh_initiate.g, 0);
            }
            else {
                dhm_ = new DiffieHellmanManaged(dh_initiate.p, dh_initiate.g, 0, false);
            }

            local_random_ = new byte[const_iExchangeRandomSize];
            random_.GetNonZeroBytes(local_random_);
            dh_response = new dhRespond_V6();
            dh_response.public_key = (DiffieHellmanPrx != null) ? DiffieHellmanPrx.CreateKeyExchange() : dhm_.CreateKeyExchange();
            dh_response.random = (byte[])local_random_.Clone();

            // The pre-master secret can be computed right after this side's key pair exists,
            // because the server's public key already came in dh_initiate.
            byte[] pre_master_secret = (DiffieHellmanPrx != null) ? DiffieHellmanPrx.DecryptKeyExchange(dh_initiate.public_key) : dhm_.DecryptKeyExchange(dh_initiate.public_key);

            // dispose of generated DH values
            if (DiffieHellmanPrx != null && DiffieHellmanPrx is IDisposable) {
                (DiffieHellmanPrx as IDisposable).Dispose();
                DiffieHellmanPrx = null;
            }
            else if (dhm_ != null) {
                dhm_.Dispose();
                dhm_ = null;
            }

            // On the client the peer random is the server random, matching what the server put in
            // dh_initiate.random.
            peer_random_ = (byte[])dh_initiate.random.Clone();

            ComputeKeysFromDH(pre_master_secret);

            // we will create enc/dec alg object when we have confirmation from server

            IsInitalized = true;
        }

        /// <summary>
        /// Decodes the server's ushort list into the two-character string form first. Unknown codes
        /// are dropped, so a list with no known code ends in the "Wrong encryption type" exception.
        /// </summary>
        public void InitializeClientSession(
                dhInitiate_V6               dh_initiate,
                byte[]                      preffered_enc_suites,
                out dhRespond_V6            dh_response,
                out ushort                  agreed_enc_suite) {


            var preffered_enc_suites_str = GetPrefferedEncryptionSuitesAsString(preffered_enc_suites);
            InitializeClientSession(dh_initiate, preffered_enc_suites_str, out dh_response, out agreed_enc_suite);
        }

        /// <summary>
        /// The inner call derives server_session_key_, which keys the credential HMAC below, so the
        /// two steps cannot swap order. The credential random is drawn separately from the exchange
        /// random.
        /// </summary>
        public void InitializeClientSessionWithCredentials(
            dhInitiate_V6               dh_initiate,
            byte[]                      preffered_enc_suites,
            string                      password,
            out dhRespond_V6            dh_response,
            out dhCredentials_V6        dh_credentials,
            out ushort                  agreed_enc_suite) {

            if (IsInitalized) throw new ProxySecurityException("Client Session is already initialized.");
            IsServer = false;

            InitializeClientSession(dh_initiate, preffered_enc_suites, out dh_response, out agreed_enc_suite);

            dh_credentials = new dhCredentials_V6();
            dh_credentials.random = new byte[const_iExchangeRandomSize];
            random_.GetNonZeroBytes(dh_credentials.random);
            dh_credentials.hmac = ComputeSimplePasswordCredentials(dh_credentials.random, password);

            IsInitalized = true;
        }

        /// <summary>
        /// With accepted false, the not-initialized check is skipped and nothing changes after the
        /// finalized and role checks. The session then stays initialized but unfinalized, with no
        /// cipher objects.
        /// </summary>
        public void FinalizeClientSession(bool accepted) {
            if (accepted && false == IsInitalized) throw new ProxySecurityException("Session is not initialized.");
            if (IsFinalized) throw new ProxySecurityException("Session is already finalized.");
            if (IsServer) throw new ProxySecurityException("Wrong session type.");

            if (accepted) {
                // create enc/dec alg object
                InstantiateEncSuite();

                IsFinalized = true;
            }
        }

        /// <summary>
        /// Stores the credentials, then resets an existing backend or creates a new one. The SSPI
        /// provider receives the credentials now; the built-in NTLMv2 object receives them later,
        /// in NTLMv2GetType3Message.
        /// </summary>
        public void NTLMv2Initialize(string Username, string Domain, string Password) {

            AuthDomain = Domain;
            AuthUsername = Username;
            AuthPassword = Password;

            if (null != sspi_provider_factory_) {
                if (null != sspi_provider_) {
                    sspi_provider_.Reset();
                }
                else {
                    sspi_provider_ = sspi_provider_factory_.Create();
                }

                sspi_provider_.Initialize(null, AuthDomain, AuthUsername, AuthPassword);
            }
            else {
                if (null != ntlm_auth_) {
                    ntlm_auth_.Reset();
                }
                else {
                    ntlm_auth_ = new NTLMv2();
                }
            }
        }

        /// <summary>
        /// Each NTLM call below tries sspi_provider_ first, so once a provider exists it takes
        /// precedence. Only the fallback path requires NTLMv2Initialize to have created ntlm_auth_.
        /// SSPI builds the first message from a null input token.
        /// </summary>
        public byte[] NTLMv2GetType1Message() {
            if (null != sspi_provider_) {
                return sspi_provider_.GenerateOutboundContext(null);
            }

            if (null == ntlm_auth_) throw new ProxySecurityException("Missing call to NTLMv2Initialize().");
            return ntlm_auth_.GetType1Message();
        }

        /// <summary>
        /// The SSPI path feeds the server's challenge back in as the next input token, while the
        /// built-in path also needs the stored domain, user and password.
        /// </summary>
        public byte[] NTLMv2GetType3Message(byte[] Type2MessageBytes) {
            if (null != sspi_provider_) {
                return sspi_provider_.GenerateOutboundContext(Type2MessageBytes);
            }

            if (null == ntlm_auth_) throw new ProxySecurityException("Missing call to NTLMv2Initialize().");
            return ntlm_auth_.GetType3Message(Type2MessageBytes, AuthDomain, AuthUsername, AuthPassword);
        }

        public byte[] NTLMv2Sign(byte[] message) {
            if (null != sspi_provider_) {
                return sspi_provider_.Sign(message);
            }

            if (null == ntlm_auth_) throw new ProxySecurityException("Missing call to NTLMv2Initialize().");
            return ntlm_auth_.Sign(message);
        }

        public bool NTLMv2CheckSign(byte[] message, byte[] signature) {
            if (null != sspi_provider_) {
                return sspi_provider_.CheckSign(message, signature);
            }

            if (null == ntlm_auth_) throw new ProxySecurityException("Missing call to NTLMv2Initialize().");
            return ntlm_auth_.CheckSign(message, signature);
        }

        /// <summary>
        /// Clears the stored credentials and resets only the built-in object. It throws when only
        /// the SSPI path was set up, and it leaves any SSPI provider as it is.
        /// </summary>
        public void NTLMv2ResetNTLM() {
            if (null == ntlm_auth_) throw new ProxySecurityException("Missing call to NTLMv2Initialize().");

            AuthDomain = null;
            AuthUsername = null;
            AuthPassword = null;
            ntlm_auth_.Reset();
        }


        /// <summary>
        /// These overloads forward to the transforms built in InstantiateEncSuite, so they need a
        /// finalized session; before that, encryptor_ and decryptor_ are null.
        /// </summary>
        public void Encrypt(byte[] input, byte[] output) {
            encryptor_.Transform(input, output);
        }
        public void Encrypt(byte[] input, int input_offset, int input_size, byte[] output, int output_offset) {
            encryptor_.Transform(input, input_offset, input_size, output, output_offset);
        }

        public void Decrypt(byte[] input, byte[] output) {
            decryptor_.Transform(input, output);
        }
        public void Decrypt(byte[] input, int input_offset, int input_size, byte[] output, int output_offset) {
            decryptor_.Transform(input, input_offset, input_size, output, output_offset);
        }

        /// <summary>
        /// Role-based views over the two randoms. On the client the local random is the client
        /// random; on the server the peer random is.
        /// </summary>
        private byte [] ServerRandom { get {return !IsServer ? peer_random_ : local_random_; } }
        private byte [] ClientRandom { get {return !IsServer ? local_random_ : peer_random_; } }

        /// <summary>
        /// Turns the pre-master secret into a 48-byte master secret, then into a key block holding
        /// six keys of EncryptionKeySize bytes each; for AES 256 that is 6 * 32 = 192 bytes.
        /// </summary>
        private void ComputeKeysFromDH(byte[] pre_master_secret) {
            // TLS inspired

            master_secret_ = ComputeMasterSecret(pre_master_secret, const_iMasterSecretSizeForTLS1);

            int key_block_len = 6 * EncryptionKeySize; // client_write_key + server_write_key + client_memo_key + server_memo_key + client_memo_key_Iv + server_memo_key_Iv

            byte[] key_block = ComputeKeyBlockTLS1(key_block_len);

            AssignKeys(key_block);
        }

        /// <summary>
        /// Slices the key block into six consecutive pieces: client session, server session, client
        /// stream, server stream, client IV, server IV. Both ends slice the same way, so the
        /// client's stream key equals the key the server uses for its peer.
        /// </summary>
        private void AssignKeys(byte[] key_block) {
            client_session_key_ = new byte[EncryptionKeySize];
            server_session_key_ = new byte[EncryptionKeySize];
            client_stream_key_ = new byte[EncryptionKeySize];
            server_stream_key_ = new byte[EncryptionKeySize];
            // The IV arrays are a full key size long, but InstantiateEncSuite uses only as many
            // leading bytes as one cipher block.
            client_stream_key_Iv_ = new byte[EncryptionKeySize];
            server_stream_key_Iv_ = new byte[EncryptionKeySize];

            Array.Copy(key_block, 0, client_session_key_, 0, EncryptionKeySize);
            Array.Copy(key_block, EncryptionKeySize, server_session_key_, 0, EncryptionKeySize);
            Array.Copy(key_block, EncryptionKeySize * 2, client_stream_key_, 0, EncryptionKeySize);
            Array.Copy(key_block, EncryptionKeySize * 3, server_stream_key_, 0, EncryptionKeySize);
            Array.Copy(key_block, EncryptionKeySize * 4, client_stream_key_Iv_, 0, EncryptionKeySize);
            Array.Copy(key_block, EncryptionKeySize * 5, server_stream_key_Iv_, 0, EncryptionKeySize);
        }

        /// <summary>
        /// Hashes the UTF-16 bytes of the password, followed by the fixed phrase and then the
        /// random, with HMAC-SHA256 keyed by server_session_key_. Both sides derive that key from
        /// the exchange, so the check matches only when the password and the key material agree.
        /// </summary>
        private byte[] ComputeSimplePasswordCredentials(byte[] random, string password) {
            byte[] credentials = Concatenate(Encoding.Unicode.GetBytes(password + const_bstrSimpleSecret), random);
            return new HMACSHA256() { Key = server_session_key_ }.ComputeHash(credentials);
        }

        private bool CheckSimplePasswordCredentials(byte[] hmac, byte[] random, string password) {
            byte[] hmac_computed = ComputeSimplePasswordCredentials(random, password);
            // Compares element by element, so arrays of different length are unequal.
            return hmac.SequenceEqual(hmac_computed);
        }

        private byte [] ComputeMasterSecret(byte [] pre_master_secret, int size_of_result) {
            // The \x0000 escape adds a trailing NUL character, so the label is 14 bytes and not
            // the 13 of the bare text. Both ends must use identical bytes.
            byte[] label = Encoding.UTF8.GetBytes("master secret\x0000"); // master secret label in UTF8
            // The seed is client random then server random here, but server then client for the
            // key block, the same orders TLS uses.
            byte[] seed = Concatenate(ClientRandom, ServerRandom);
            return TLS1_PRF(pre_master_secret, label, seed, size_of_result);
        }

        private byte[] ComputeKeyBlockTLS1(int desired_block_size) {
            byte[] label = Encoding.UTF8.GetBytes("key expansion\x0000"); // key expansion label in UTF8
            byte[] seed = Concatenate(ServerRandom, ClientRandom);
            return TLS1_PRF(master_secret_, label, seed, desired_block_size);
        }

        //  original comment:
        //  The PRF function is the TLS 1.0 PRF function specified in RFC 2246
        //  It works by using HMAC with a hash function to generate the data, however since
        //  we are using the PRF with HMAC_MD5 and also HMAC_SHA, we have had to implement both
        //  'versions' of the algorithm as neither are implemented in .NET.
        private byte[] TLS1_PRF(byte[] secret, byte[] label, byte[] seed, int size_of_result) {
            // Each half is rounded up, so for an odd length the middle byte goes into both halves.
            // A 7-byte secret gives secret_length 4, with secret1 as bytes 0-3 and secret2 as
            // bytes 3-6. The 48-byte master secret splits into two 24-byte halves.
            int total_secret_length = secret.Length;
            int secret_length = total_secret_length / 2 + total_secret_length % 2;

            byte[] secret1 = new byte[secret_length];
            Array.Copy(secret, 0, secret1, 0, secret_length);

            byte[] secret2 = new byte[secret_length];
            Array.Copy(secret, total_secret_length - secret_length, secret2, 0, secret_length);

            byte[] random_seed = Concatenate(label, seed);

            // New Computation
            byte[] result_md5 = TLS1_P_HASH(new HMACMD5(), secret1, random_seed, size_of_result);
            // Each half drives its own P_hash stream, MD5 for the first and SHA-1 for the second.
            // Both are sized to size_of_result so they can be XORed byte for byte.
            byte[] result_sha = TLS1_P_HASH(new HMACSHA1(), secret2, random_seed, size_of_result);

            // Now Xor the Key Block
            byte[] result = new byte[size_of_result];
            for (int i = 0; i < size_of_result; i++)
                result[i] = (byte)(result_md5[i] ^ result_sha[i]);

            return result;  // return the computed value
        }

        // Function P_hash
        //      secret      Key for hashing operations
        //      seed        Seed for hash
        //      size        Size of desired result
        private byte [] TLS1_P_HASH(KeyedHashAlgorithm alg, byte [] secret, byte [] seed, int size_of_result) {
            int bit_size = alg.HashSize;
            int byte_size = bit_size / 8;
            // Ceiling division. For 192 bytes, MD5's 16-byte output needs 191 / 16 + 1 = 12
            // rounds. SHA-1's 20-byte output needs 191 / 20 + 1 = 10 rounds, giving 200 bytes that
            // are trimmed to 192 below.
            int iterations = (int)((size_of_result - 1) / byte_size) + 1;

            byte[] result = new byte[iterations * byte_size];
            byte[] full_hash;

            // Setting Key on the passed instance keys every hash computed below with this secret.
            alg.Key = secret;

            byte[] next_state = seed;

            for (int i = 0; i < iterations; i++) {
                // A(1) is the HMAC of the seed and each later A is the HMAC of the previous one.
                // Each output block is the HMAC of A followed by the seed.
                next_state = alg.ComputeHash(next_state);
                full_hash = alg.ComputeHash(Concatenate(next_state, seed));
                full_hash.CopyTo(result, i * byte_size);
            }

            // resize result if it is too big
            byte[] final_result = new byte[size_of_result];
            Array.Copy(result, final_result, size_of_result);

            return final_result; // return the computed value (self descriptive here)
        }
        /// <summary>
        /// Returns a new array holding a followed by b; neither input is changed.
        /// </summary>
        private byte [] Concatenate(byte [] a, byte [] b) {
            byte[] output = new byte[a.Length + b.Length];
            a.CopyTo(output, 0);
            b.CopyTo(output, a.Length);
            return output;
        }

        /// <summary>
        /// This order is the local preference used by AgreeOnSuite and SetAgreedEncryptionSuite,
        /// and it is the order the server sends.
        /// </summary>
        public string GetPrefferedEncryptionSuites() {
            // A4 - AES 256
            // A3 - AES 192
            // A2 - AES 128
            // 33 - 3DES 192
            // R2 - RC4  128
            return "A4" + "A3" + "A2" + "33" + "R2";
        }

        /// <summary>
        /// UTF-8 gives one byte per character here, so each name is two bytes. The pair swap makes
        /// the first character the high byte on a little-endian machine. For example, "A4" is 0x41
        /// 0x34, swapped to 0x34 0x41, and read back as 0x4134 = 16692, the aes_256 code.
        /// </summary>
        public ushort[] GetPrefferedEncryptionSuitesAsWORDs() {
            var preferred_suites = Encoding.UTF8.GetBytes(GetPrefferedEncryptionSuites());
            for (int i = 0; i < preferred_suites.Length; i += 2) {
                var sw = preferred_suites[i]; preferred_suites[i] = preferred_suites[i + 1]; preferred_suites[i + 1] = sw;
            }
            var output = new ushort[preferred_suites.Length / 2];
            System.Buffer.BlockCopy(preferred_suites, 0, output, 0, output.Length * 2);
            return output;
        }

        public string GetPrefferedEncryptionSuitesAsString(byte[] enc_suites_bytes) {
            // BlockCopy uses platform byte order, mirroring GetPrefferedEncryptionSuitesAsWORDs.
            // An odd trailing byte is ignored, and codes with no known name are dropped.
            var enc_suites = new ushort[enc_suites_bytes.Length / 2];
            System.Buffer.BlockCopy(enc_suites_bytes, 0, enc_suites, 0, enc_suites.Length * 2);
            var result = new StringBuilder();
            foreach (var enc_suite in enc_suites) {
                string suite_name = EncSuiteWORDToName(enc_suite);
                if (suite_name.Length > 0)
                    result.Append(suite_name);
            }

            return result.ToString();
        }

        /// <summary>
        /// The given list's order decides: its first entry that also appears in this side's list
        /// wins. If "R2A2" is offered, R2 is picked even though A2 ranks higher locally. The match
        /// is also stored as the agreed suite, together with its key size.
        /// </summary>
        public ushort AgreeOnSuite(string preffered_suites) {
            //  General rule is that we expect server to initiate a session.
            List<ushort> this_enc_suites = SplitStringToSuites(preffered_suites);
            List<ushort> other_enc_suites = SplitStringToSuites(GetPrefferedEncryptionSuites());
            
            foreach (var this_suite in this_enc_suites) {
                foreach (var other_suite in other_enc_suites) {
                    if (this_suite == other_suite) {
                        SetAgreedEncryptionSuite(this_suite);
                        return this_suite;
                    }
                }
            }

            return encryptionTypeNone;
        }

        /// <summary>
        /// Accepts only codes found in this side's list, so a suite absent from
        /// GetPrefferedEncryptionSuites is refused even if the name mapping knows it.
        /// </summary>
        public bool SetAgreedEncryptionSuite(ushort suite_num) {
            var suiteAvailable = SplitStringToSuites(GetPrefferedEncryptionSuites()).Any(s => s == suite_num);
            if (!suiteAvailable) return false;

            AgreedEncSuite = suite_num;
            EncryptionKeySize = EncSuiteToKeySize(suite_num);

            return true;
        }

        /// <summary>
        /// Builds a separate algorithm object for each direction. This side encrypts with its own
        /// stream key and IV and decrypts with the peer's, so the client's encryptor matches the
        /// server's decryptor. Each IV is cut to the block size, for example 16 of 32 bytes for AES
        /// 256 or 8 of 24 for 3DES.
        /// </summary>
        void InstantiateEncSuite() {
            int keySizeBits = 0;

            switch (AgreedEncSuite) {
                case encryptionType_aes_256:
                    enc_alg_ = System.Security.Cryptography.Aes.Create(); dec_alg_ = System.Security.Cryptography.Aes.Create(); keySizeBits = 256;
                    break;
                case encryptionType_aes_192:
                    enc_alg_ = System.Security.Cryptography.Aes.Create(); dec_alg_ = System.Security.Cryptography.Aes.Create(); keySizeBits = 192;
                    break;
                case encryptionType_aes_128:
                    enc_alg_ = System.Security.Cryptography.Aes.Create(); dec_alg_ = System.Security.Cryptography.Aes.Create(); keySizeBits = 128;
                    break;
                case encryptionType_3DES_192:
                    enc_alg_ = new System.Security.Cryptography.TripleDESCryptoServiceProvider(); dec_alg_ = new System.Security.Cryptography.TripleDESCryptoServiceProvider(); keySizeBits = 192;
                    break;
                case encryptionType_RC4_128:
                    enc_alg_ = new global::Mono.Security.Cryptography.ARC4Managed(); dec_alg_ = new global::Mono.Security.Cryptography.ARC4Managed(); keySizeBits = 128;
                    break;
                default:
                    throw new ProxySecurityException("Wrong encryption type.");
            }

            enc_alg_.Mode = System.Security.Cryptography.CipherMode.CBC;
            // For every suite listed, keySizeBits equals EncryptionKeySize * 8, for example 24
            // bytes and 192 bits for 3DES.
            enc_alg_.KeySize = keySizeBits;
            dec_alg_.Mode = System.Security.Cryptography.CipherMode.CBC;
            dec_alg_.KeySize = keySizeBits;

            enc_alg_.Key = LocalStreamKey;
            enc_alg_.IV = LocalStreamKeyIv.Take(enc_alg_.BlockSize / 8).ToArray();
            dec_alg_.Key = PeerStreamKey;
            // This line reads enc_alg_.BlockSize, but both objects are created as the same type in
            // each case, so the length also fits dec_alg_.
            dec_alg_.IV = PeerStreamKeyIv.Take(enc_alg_.BlockSize / 8).ToArray();

            encryptor_ = new SymmetricTransformOFB(enc_alg_);
            decryptor_ = new SymmetricTransformOFB(dec_alg_);
        }

        /// <summary>
        /// Names must be upper case; SplitStringToSuites upper-cases them before calling. Unknown
        /// names map to zero, which callers treat as no suite.
        /// </summary>
        ushort EncSuiteNameToWORD(string name) {
            switch (name) {
                case "A4":
                    return encryptionType_aes_256;
                case "A3":
                    return encryptionType_aes_192;
                case "A2":
                    return encryptionType_aes_128;
                case "33":
                    return encryptionType_3DES_192;
                case "R2":
                    return encryptionType_RC4_128;
                default:
                    return encryptionTypeNone;
            }
        }

        /// <summary>
        /// Inverse of EncSuiteNameToWORD; an empty string marks an unknown code.
        /// </summary>
        string EncSuiteWORDToName(ushort suite_num) {
            switch (suite_num) {
                case encryptionType_aes_256:
                    return "A4";
                case encryptionType_aes_192:
                    return "A3";
                case encryptionType_aes_128:
                    return "A2";
                case encryptionType_3DES_192:
                    return "33";
                case encryptionType_RC4_128:
                    return "R2";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Key size in bytes, used for each of the six derived keys; zero for unknown codes.
        /// </summary>
        int EncSuiteToKeySize(ushort suite_num) {
            switch (suite_num) {
                case encryptionType_aes_256:
                    return 32;
                case encryptionType_aes_192:
                    return 24;
                case encryptionType_aes_128:
                    return 16;
                case encryptionType_3DES_192:
                    return 24;
                case encryptionType_RC4_128:
                    return 16;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Reads two characters at a time and stops before a lone trailing character. For example,
        /// "a2x9R" yields A2 only, because X9 is unknown and R has no partner.
        /// </summary>
        List<ushort> SplitStringToSuites(string suites) {
            var result = new List<ushort>();
            for (int i = 0; i < suites.Length - 1; i += 2) {
                var suite_name = suites.Substring(i, 2).ToUpper();
                var suite = EncSuiteNameToWORD(suite_name);
                if (suite != 0)
                    result.Add(suite);
            }
            return result;
        }

        /// <summary>
        /// Only the constructor sets these flags to false, so once set they stay set and each
        /// instance handles a single handshake.
        /// </summary>
        public bool IsInitalized { get; private set; }
        public bool IsFinalized { get; private set; }
        public bool IsServer { get; private set; }

        public ushort AgreedEncSuite { get; private set; }
        public int EncryptionKeySize { get; private set; }
        public string AgreedSuiteLongName {
            get {
                switch (AgreedEncSuite) {
                    case encryptionType_aes_256:
                        return "AES 256-bit";
                    case encryptionType_aes_192:
                        return "AES 192-bit";
                    case encryptionType_aes_128:
                        return "AES 128-bit";
                    case encryptionType_3DES_192:
                        return "3DES 192-bit";
                    case encryptionType_RC4_128:
                        return "RC4 128-bit";
                }
                return "Unknown";
            }
        }

        /// <summary>
        /// Role-based key selection used by InstantiateEncSuite: the local values belong to this
        /// side's own role and the peer values to the other role.
        /// </summary>
        byte[] LocalStreamKey { get { return IsServer ? server_stream_key_ : client_stream_key_; } }
        byte[] PeerStreamKey { get { return IsServer ? client_stream_key_ : server_stream_key_; } }
        byte[] LocalStreamKeyIv { get { return IsServer ? server_stream_key_Iv_ : client_stream_key_Iv_; } }
        byte[] PeerStreamKeyIv { get { return IsServer ? client_stream_key_Iv_ : server_stream_key_Iv_; } }

        /// <summary>
        /// Set by NTLMv2Initialize and cleared by NTLMv2ResetNTLM.
        /// </summary>
        string AuthDomain;
        string AuthUsername;
        string AuthPassword;

        /// <summary>
        /// Only one of dhm_ and DiffieHellmanPrx is created per session, chosen by whether a
        /// factory was supplied. Both are set back to null once the pre-master secret exists.
        /// </summary>
        DiffieHellmanManaged dhm_;
        IDiffieHellmanPrxFactory DiffieHellmanPrxFactory;
        IDiffieHellmanPrx DiffieHellmanPrx;

        ISSPIProviderFactory sspi_provider_factory_;
        ISSPIProvider sspi_provider_;

        /// <summary>
        /// The two randoms are 32 bytes each. master_secret_ holds the 48-byte PRF result that
        /// ComputeKeyBlockTLS1 expands.
        /// </summary>
        byte[] local_random_;
        byte[] peer_random_;
        byte[] master_secret_;

        byte[] client_session_key_;
        /// <summary>
        /// All six keys come from one key block. server_session_key_ also keys the password HMAC.
        /// </summary>
        byte[] server_session_key_;
        byte[] client_stream_key_;
        byte[] server_stream_key_;
        byte[] client_stream_key_Iv_;
        byte[] server_stream_key_Iv_;

        SymmetricAlgorithm enc_alg_;
        SymmetricAlgorithm dec_alg_;
        SymmetricTransformOFB encryptor_;
        SymmetricTransformOFB decryptor_;

        NTLMv2 ntlm_auth_;

        /// <summary>
        /// One generator per instance, used for the exchange randoms and the credential random.
        /// </summary>
        RandomNumberGenerator random_ = RandomNumberGenerator.Create();

        const uint MIN_CN_VERSION = 3;
        const uint CURRENT_CN_VERSION = 3;

        const ushort encryptionTypeNone = 0;

        const ushort encryptionType_RC4 = 1;  // unsecure alg names
        const ushort encryptionType_SSL = 2;  // defined, but not used

        // ushort.MaxValue = 65535
        const ushort encryptionType_aes_256 = 16692;     // A4 32 * 8 = 256
        /// <summary>
        /// Each code is the two ASCII characters of its name with the first as the high byte, the
        /// layout that GetPrefferedEncryptionSuitesAsWORDs produces.
        /// </summary>
        const ushort encryptionType_aes_192 = 16691;     // A3 24 * 8 = 192
        const ushort encryptionType_aes_128 = 16690;     // A2 16 * 8 = 128
        const ushort encryptionType_camellia_256 = 17204;     // C4 32 * 8 = 256
        const ushort encryptionType_camellia_192 = 17203;     // C3 24 * 8 = 192
        const ushort encryptionType_camellia_128 = 17202;     // C2 16 * 8 = 128
        const ushort encryptionType_3DES_192 = 13107;     // 33 24 * 8 = 192
        const ushort encryptionType_RC4_128 = 21042;     // R2 16 * 8 = 128




        // TLS 
        // SSLv3 RFC
        // TLSv1.1, TLSv1.0 RFC 4346
        static int const_iExchangeRandomSize = 32;
        /// <summary>
        /// 48 is the master secret length requested from the PRF. 32 is the size of every exchange
        /// and credential random.
        /// </summary>
        static int const_iMasterSecretSizeForTLS1 = 48;


        /// <summary>
        /// Fixed modulus used by every server session and sent to the client as dh_initiate.p.
        /// </summary>
        static byte[] dhCrypto2048_p = new byte[] { 0xb8, 0xf2, 0x40, 0x9a, 0x1f, 0x33, 0x8d, 0x78, 0xe6, 0xaa, 0xc1, 0xb1, 0xec, 0x80, 0x69, 0xee, 0x35, 0x13, 0xe2, 0x04, 0x7e, 0x48, 0x0e, 0xbd, 0x7c, 0x30, 0x81, 0x37, 0xbc, 0xda, 0xd4, 0xf5, 0x3b, 0x43, 0x68, 0x0c, 0xb3, 0xee, 0x4a, 0xc1, 0x16, 0xaf, 0x71, 0xde, 0x46, 0xf9, 0xda, 0x99, 0x5e, 0xda, 0xc5, 0x36, 0xb5, 0xa7, 0xaa, 0xc9, 0xd6, 0xab, 0x9e, 0xdd, 0xd5, 0x12, 0xbe, 0x5b, 0x0d, 0x9f, 0xfe, 0xbf, 0xbf, 0xcf, 0x62, 0xcb, 0x2f, 0xb7, 0x93, 0x89, 0x4e, 0x8a, 0x83, 0x70, 0xdd, 0xe0, 0x1a, 0x00, 0x51, 0xba, 0x92, 0x8f, 0xde, 0x15, 0x60, 0xcb, 0xb4, 0x37, 0xd2, 0x1a, 0xe0, 0xef, 0xb2, 0x54, 0xae, 0x82, 0xfd, 0x51, 0x16, 0xdd, 0x54, 0xf1, 0x79, 0xa1, 0x45, 0xcb, 0x51, 0x10, 0xc1, 0xbc, 0x60, 0xb2, 0xba, 0x5e, 0xc4, 0xfb, 0xd9, 0x7d, 0xa6, 0xf3, 0x85, 0xde, 0x3c, 0xa1, 0x51, 0x02, 0xbf, 0x80, 0xec, 0xea, 0x93, 0x87, 0xe6, 0xdc, 0xf5, 0xe4, 0xc3, 0x3b, 0xa9, 0x8c, 0x30, 0xa1, 0x99, 0xfd, 0xeb, 0x72, 0x63, 0x54, 0x7e, 0x42, 0x56, 0x87, 0xa3, 0xea, 0x01, 0xe7, 0xee, 0x9b, 0x0e, 0x20, 0x25, 0xfe, 0xd4, 0x70, 0xe7, 0x49, 0x58, 0x63, 0xed, 0x47, 0x47, 0x3a, 0x94, 0x1f, 0xb1, 0xfe, 0x28, 0xdf, 0x98, 0xb2, 0x25, 0x08, 0xf1, 0xd5, 0xea, 0x43, 0x76, 0x24, 0xd5, 0x5d, 0xc4, 0xc7, 0xdb, 0xa8, 0x67, 0xab, 0xf1, 0x6b, 0xc5, 0x89, 0x4f, 0x5d, 0x3d, 0x74, 0xe2, 0x84, 0x1e, 0xa3, 0xd4, 0x2e, 0xaa, 0xbb, 0xea, 0x27, 0xc8, 0xfb, 0x5f, 0x1f, 0x87, 0x73, 0x21, 0xa1, 0xb2, 0xe2, 0xb0, 0x74, 0x33, 0x18, 0xf0, 0x96, 0x8e, 0x2e, 0xfd, 0x83, 0x56, 0xfe, 0xf2, 0x61, 0xa1, 0x9b, 0xfb, 0x45, 0x28, 0x39, 0x91, 0xfb, 0xe0, 0x14, 0xe5, 0x97 };



        /// <summary>
        /// Generator paired with the modulus above; the server sends it to the client as
        /// dh_initiate.g.
        /// </summary>
        static byte[] dhCrypto2048_g = new byte[] { 0x05 };



        /// <summary>
        /// Appended to the password before hashing in ComputeSimplePasswordCredentials; both ends
        /// must hold the same phrase for the check to pass.
        /// </summary>
        static string const_bstrSimpleSecret = "Very Secret Constant Phrase";
    }
}
