// Stand-in for the Java runtime classes the app calls through Mono.Android: Java.Lang.Object, the
// exceptions it catches, java.nio.ByteBuffer, and java.security / javax.crypto Diffie-Hellman
// (KeyPairGenerator, KeyFactory, KeyAgreement, X.509 DER public keys), which does real DH over
// System.Numerics.BigInteger and System.Formats.Asn1.
using System;
using System.Formats.Asn1;
using System.Security.Cryptography;
using NBig = System.Numerics.BigInteger;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose() { Dispose(true); }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class IllegalStateException : System.Exception
    {
        public IllegalStateException(string message) : base(message) { }
    }
}

namespace Java.Interop
{
    // Java.Interop is imported by the head; the app calls nothing from it (JavaCast lives in Android.Runtime).
    public static class JavaObjectExtensions { }
}

namespace Java.Nio
{
    public class ByteBuffer : Java.Lang.Object
    {
        readonly byte[] data;
        int position, limit;

        internal ByteBuffer(byte[] data) { this.data = data; limit = data.Length; }

        public int Capacity() => data.Length;

        public ByteBuffer Position(int newPosition)
        {
            if (newPosition < 0 || newPosition > limit) throw new ArgumentOutOfRangeException(nameof(newPosition));
            position = newPosition;
            return this;
        }

        public ByteBuffer Limit(int newLimit)
        {
            if (newLimit < 0 || newLimit > data.Length) throw new ArgumentOutOfRangeException(nameof(newLimit));
            limit = newLimit;
            position = System.Math.Min(position, limit);
            return this;
        }

        public ByteBuffer Get(byte[] dst, int offset, int length)
        {
            if (length > limit - position) throw new InvalidOperationException("BufferUnderflowException");
            Array.Copy(data, position, dst, offset, length);
            position += length;
            return this;
        }
    }
}

namespace Java.Math
{
    public sealed class BigInteger : Java.Lang.Object
    {
        internal readonly NBig Value;

        BigInteger(NBig value) { Value = value; }

        // signum -1, 0 or 1 and a big-endian magnitude, as java.math.BigInteger(int, byte[]).
        public BigInteger(int signum, byte[] magnitude) { Value = new NBig(magnitude, isUnsigned: true, isBigEndian: true) * System.Math.Sign(signum); }

        public static BigInteger ValueOf(long value) => new BigInteger(new NBig(value));
    }
}

namespace Java.Security.Spec
{
    public interface IAlgorithmParameterSpec { }
    public interface IKeySpec { }
}

namespace Java.Security
{
    public interface IKey
    {
        byte[] GetEncoded();
    }

    public interface IPublicKey : IKey { }
    public interface IPrivateKey : IKey { }

    public sealed class KeyPair : Java.Lang.Object
    {
        public KeyPair(IPublicKey publicKey, IPrivateKey privateKey) { Public = publicKey; Private = privateKey; }

        public IPublicKey Public { get; }
        public IPrivateKey Private { get; }
    }

    // A DH key: y (public) or x (private) with its group p, g and private-value length l.
    internal sealed class DHKey : Java.Lang.Object, IPublicKey, IPrivateKey
    {
        internal NBig Value, P, G;
        internal int L;
        internal bool IsPublic;

        internal static void CheckAlgorithm(string algorithm)
        {
            if (algorithm != "DiffieHellman" && algorithm != "DH") throw new NotSupportedException("NoSuchAlgorithmException: " + algorithm);
        }

        // X.509 SubjectPublicKeyInfo: SEQUENCE { SEQUENCE { dhKeyAgreement OID, DHParameter }, BIT STRING { INTEGER y } }.
        public byte[] GetEncoded()
        {
            if (!IsPublic) throw new NotSupportedException("PKCS#8 encoding of a private key is not used by this app.");
            var inner = new AsnWriter(AsnEncodingRules.DER);
            inner.WriteInteger(Value);
            var w = new AsnWriter(AsnEncodingRules.DER);
            using (w.PushSequence())
            {
                using (w.PushSequence())
                {
                    w.WriteObjectIdentifier("1.2.840.113549.1.3.1");
                    using (w.PushSequence())
                    {
                        w.WriteInteger(P);
                        w.WriteInteger(G);
                        if (L > 0) w.WriteInteger(L);
                    }
                }
                w.WriteBitString(inner.Encode());
            }
            return w.Encode();
        }
    }

    public sealed class KeyPairGenerator : Java.Lang.Object
    {
        Javax.Crypto.Spec.DHParameterSpec spec;

        public static KeyPairGenerator GetInstance(string algorithm)
        {
            DHKey.CheckAlgorithm(algorithm);
            return new KeyPairGenerator();
        }

        public void Initialize(Spec.IAlgorithmParameterSpec parameters)
        {
            spec = parameters as Javax.Crypto.Spec.DHParameterSpec ?? throw new ArgumentException("InvalidAlgorithmParameterException");
        }

        // x is random with exactly l bits (or one bit fewer than p when l is 0); y = g^x mod p.
        public KeyPair GenerateKeyPair()
        {
            if (spec == null) throw new Java.Lang.IllegalStateException("KeyPairGenerator not initialized");
            NBig p = spec.P.Value, g = spec.G.Value;
            int bits = spec.L > 0 ? spec.L : (int)(p.GetBitLength() - 1);
            byte[] b = RandomNumberGenerator.GetBytes((bits + 7) / 8);
            int spare = 8 * b.Length - bits;
            b[0] = (byte)((b[0] & (0xFF >> spare)) | (0x80 >> spare));
            var x = new NBig(b, isUnsigned: true, isBigEndian: true);
            var priv = new DHKey { Value = x, P = p, G = g, L = spec.L };
            var pub = new DHKey { Value = NBig.ModPow(g, x, p), P = p, G = g, L = spec.L, IsPublic = true };
            return new KeyPair(pub, priv);
        }
    }

    public sealed class KeyFactory : Java.Lang.Object
    {
        public static KeyFactory GetInstance(string algorithm)
        {
            DHKey.CheckAlgorithm(algorithm);
            return new KeyFactory();
        }

        public IPublicKey GeneratePublic(Spec.IKeySpec keySpec)
        {
            var s = keySpec as Javax.Crypto.Spec.DHPublicKeySpec ?? throw new ArgumentException("InvalidKeySpecException");
            return new DHKey { Value = s.Y.Value, P = s.P.Value, G = s.G.Value, IsPublic = true };
        }
    }
}

namespace Javax.Crypto.Spec
{
    using Java.Math;

    public sealed class DHParameterSpec : Java.Lang.Object, Java.Security.Spec.IAlgorithmParameterSpec
    {
        public DHParameterSpec(BigInteger p, BigInteger g, int l) { P = p; G = g; L = l; }

        public BigInteger P { get; }
        public BigInteger G { get; }
        public int L { get; }
    }

    public sealed class DHPublicKeySpec : Java.Lang.Object, Java.Security.Spec.IKeySpec
    {
        public DHPublicKeySpec(BigInteger y, BigInteger p, BigInteger g) { Y = y; P = p; G = g; }

        public BigInteger Y { get; }
        public BigInteger P { get; }
        public BigInteger G { get; }
    }
}

namespace Javax.Crypto
{
    using Java.Security;

    public sealed class KeyAgreement : Java.Lang.Object
    {
        DHKey privateKey;
        NBig secret = -1;

        public static KeyAgreement GetInstance(string algorithm)
        {
            DHKey.CheckAlgorithm(algorithm);
            return new KeyAgreement();
        }

        public void Init(IKey key) { privateKey = key is DHKey k && !k.IsPublic ? k : throw new ArgumentException("InvalidKeyException"); secret = -1; }

        public IKey DoPhase(IKey key, bool lastPhase)
        {
            if (privateKey == null) throw new Java.Lang.IllegalStateException("KeyAgreement not initialized");
            if (!(key is DHKey peer) || !peer.IsPublic || peer.P != privateKey.P) throw new ArgumentException("InvalidKeyException");
            if (peer.Value <= 1 || peer.Value >= privateKey.P - 1) throw new ArgumentException("InvalidKeyException: weak DH public key");
            secret = NBig.ModPow(peer.Value, privateKey.Value, privateKey.P);
            return null;
        }

        // The shared secret as minimal-length big-endian unsigned bytes.
        public byte[] GenerateSecret()
        {
            if (secret < 0) throw new Java.Lang.IllegalStateException("Key agreement has not been completed yet");
            byte[] result = secret.ToByteArray(isUnsigned: true, isBigEndian: true);
            secret = -1;
            return result;
        }
    }
}
