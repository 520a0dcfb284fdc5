/*
 * Performs a Diffie-Hellman key exchange through the Java crypto provider. Init stores the prime,
 * the generator and the private-value length. CreateKeyExchange then generates a key pair, keeps a
 * KeyAgreement primed with the private key, and returns the local public value as raw unsigned
 * big-endian bytes taken from the DER-encoded key. DecryptKeyExchange takes the peer's value in
 * the same raw form and derives the shared secret. The calls must run in that order, and any
 * failure in the last two is logged and returned as null.
 */
using System;
using System.Linq;

using Android.Util;

using DerConverter;
using DerConverter.Asn;
using DerConverter.Asn.KnownTypes;

using Proxy.Mono.Transport.Security;

using Java.Security;
using Java.Security.Spec;
using Javax.Crypto;
using Javax.Crypto.Spec;
using Java.Math;

namespace BrideNor.Droid
{
    public class DiffieHellmanAndroid : IDiffieHellmanPrx, IDisposable
    {
        /// <summary>
        /// Object identifier expected in the public key's algorithm header; ReadPublicKey rejects
        /// any key whose identifier differs.
        /// </summary>
        private static readonly int[] DHIdentifier = new int[] { 1, 2, 840, 113549, 1, 3, 1 };
        private byte[] p_;
        private byte[] g_;
        private int l_;
        private KeyPair keyPair;
        /// <summary>
        /// Set by CreateKeyExchange and used by DecryptKeyExchange, so one instance serves a single
        /// exchange.
        /// </summary>
        private KeyAgreement keyAgree;

		public DiffieHellmanAndroid()
        {
        }

        /// <summary>
        /// Only stores the values and always returns true; a null p or g throws
        /// ArgumentNullException, and nothing else is checked until CreateKeyExchange.
        /// </summary>
        public bool Init(byte[] p, byte[] g, int l)
        {
            p_ = p ?? throw new ArgumentNullException(nameof(p));
            g_ = g ?? throw new ArgumentNullException(nameof(g));
            l_ = l;
            return true;
        }

        public byte[] CreateKeyExchange()
        {
            try
            {
                // Signum 1 reads p as an unsigned big-endian magnitude, so a leading byte of 0x80
                // or more does not make it negative. Only the first byte of g is used, so g = {2}
                // gives generator 2. l is the private value's length in bits.
                var parameterSpec = new DHParameterSpec(new BigInteger(1, p_), BigInteger.ValueOf(g_[0]), l_);
                var keyGen = KeyPairGenerator.GetInstance("DiffieHellman");
                keyGen.Initialize(parameterSpec);
                keyPair = keyGen.GenerateKeyPair();

                keyAgree = KeyAgreement.GetInstance("DiffieHellman");
                keyAgree.Init(keyPair.Private);

                // de-lean v6 public key
                var der = DerConvert.Decode(keyPair.Public.GetEncoded());
                // The encoded key is a SEQUENCE of an algorithm header and a BIT STRING that wraps
                // the INTEGER public value; ReadPublicKey returns that integer's bytes.
                return ReadPublicKey(der);
            }
            catch (Exception e)
            {
                // Errors, including a call made before Init, are logged and reported as null
                // rather than thrown.
                Log.Error("DiffieHellmanAndroid", "CreateKeyExchange Exception: " + e.Message);
                return null;
            }

        }

        public byte[] DecryptKeyExchange(byte[] keyEx)
        {
            try
            {
                KeyFactory initKeyFactory = KeyFactory.GetInstance("DiffieHellman");
                // The peer value is read as unsigned, like p, and is paired with the same p and
                // the same first byte of g, so both sides must share those parameters.
                var spec = new DHPublicKeySpec(new BigInteger(1, keyEx), new BigInteger(1, p_), BigInteger.ValueOf(g_[0]));
                var publicKey = initKeyFactory.GeneratePublic(spec);

				// lastPhase true completes a two-party agreement. If CreateKeyExchange never ran,
				// keyAgree is null and the catch below returns null.
				keyAgree.DoPhase(publicKey, true);
                // Java pads the secret to the length of p: the peer takes minimal-length big-endian bytes.
                var b = keyAgree.GenerateSecret().SkipWhile(x => x == 0).ToArray();
				return b;
			}
            catch (Exception e)
            {
                Log.Error("DiffieHellmanAndroid", "DecryptKeyExchange Exception: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads the inner data from the outer public key structure
        /// </summary>
        /// <param name="der"></param>
        /// <returns></returns>
        private static byte[] ReadPublicKey(DerAsnType der)
        {
            if (der == null)
            {
                throw new ArgumentNullException(nameof(der));
            }

            if (!(der is DerAsnSequence sequence))
            {
                throw new ArgumentException("der is not a sequence");
            }

            if (sequence.Value.Length != 2)
            {
                throw new InvalidOperationException("Outer sequence must contain 2 parts");
            }

            if (!(sequence.Value[0] is DerAsnSequence headerSequence))
            {
                throw new InvalidOperationException("First part of outer sequence must be another sequence (the header sequence)");
            }

            if (!(headerSequence.Value[0] is DerAsnObjectIdentifier oid))
            {
                throw new InvalidOperationException("First part of header sequence must be an object-identifier");
            }

            if (!(sequence.Value[1] is DerAsnBitString bitString))
            {
                throw new InvalidOperationException("Second part of outer sequence must be a bit-string");
            }

            if (!DHIdentifier.SequenceEqual(oid.Value))
            {
                throw new InvalidOperationException($"RSA object-identifier expected {string.Join(".", DHIdentifier.Select(x => x.ToString()))}, got: {string.Join(".", oid.Value.Select(x => x.ToString()))}");
            }

            var bitStringData = DerAsnBitStringToByteArray(bitString);

            if (bitStringData == null)
            {
                throw new InvalidOperationException("Could not decode the bit-string as a data");
            }

            if (!(DerConvert.Decode(bitStringData) is DerAsnInteger integer))
            {
                throw new InvalidOperationException("Could not decode the bit-string's data as an integer");
            }

            return GetIntegerData(integer);
        }

        /// <summary>
        /// Converts the given DerAsnBitString into byte-array
        /// </summary>
        /// <param name="bitString"></param>
        /// <returns></returns>
        private static byte[] DerAsnBitStringToByteArray(DerAsnBitString bitString)
        {
            // Drops the first byte of the encoding. In a DER bit string's contents that byte is
            // the count of unused bits, so what remains is the wrapped data.
            return bitString.Encode().Skip(1).ToArray();
        }

        /// <summary>
        /// Extracts the raw data from an encoded DerAsnInteger
        /// </summary>
        /// <returns></returns>
        private static byte[] GetIntegerData(DerAsnType der)
        {
            var integerData = (der as DerAsnInteger)?.Encode();

            if (integerData == null)
            {
                throw new InvalidOperationException("Part does not contain integer data");
            }

            // DER adds a 0x00 prefix when the top bit is set, which keeps the integer positive.
            // Removing it gives the unsigned form that DecryptKeyExchange expects, so 00 9A 3C
            // becomes 9A 3C.
            if (integerData[0] == 0x00)
            {
                integerData = integerData.Skip(1).ToArray();
            }

            return integerData;
        }

		#region IDisposable Support
		private bool disposedValue = false;

        /// <summary>
        /// Only records disposal; no Java object is released, and repeated calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

		// This code added to correctly implement the disposable pattern.
		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(true);
		}
		#endregion
	}
}
