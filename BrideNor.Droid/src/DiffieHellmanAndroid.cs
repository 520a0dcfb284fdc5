/*
 * Performs Diffie-Hellman key agreement through the Java security providers on Android. The
 * factory hands the transport layer a fresh instance per exchange. Each instance needs Init with
 * prime and generator first. CreateKeyExchange then builds a key pair and returns this side's
 * public value, and DecryptKeyExchange takes the peer's public value and produces the shared
 * secret. Any exception in either step is logged and reported as a null result.
 */
using Android.Util;
using Java.Math;
using Java.Security;
using Java.Security.Spec;
using Javax.Crypto;
using Javax.Crypto.Spec;
using Proxy.Mono.Transport.Security;

namespace BrideNor.Droid;

public class DiffieHellmanAndroidFactory : IDiffieHellmanPrxFactory
{
    public IDiffieHellmanPrx Create()
    {
        return new DiffieHellmanAndroid();
    }
}

public partial class DiffieHellmanAndroid : IDiffieHellmanPrx, IDisposable
{
    private static readonly int[] DHIdentifier = { 1, 2, 840, 113549, 1, 3, 1 };
    private byte[] p_;
    private byte[] g_;
    private int    l_;

    private KeyPair     keyPair;
    private KeyAgreement keyAgree;

    // init with prime (p), generator (g), and random private key length (l)
    public bool Init(byte[] p, byte[] g, int l)
    {
        p_ = p ?? throw new ArgumentNullException("p");
        g_ = g ?? throw new ArgumentNullException("g");
        l_ = l;

        return true;
    }

    // Get Key Exchange to send to the peer
    public byte[] CreateKeyExchange()
    {
        try
        {
            // p is read as an unsigned big-endian number, but the generator comes from g_[0]
            // alone, so g = {2} gives generator 2 and any bytes after the first are ignored.
            DHParameterSpec prms = new DHParameterSpec(new BigInteger(1, p_), BigInteger.ValueOf((long)g_[0]), l_);

            KeyPairGenerator kpg = KeyPairGenerator.GetInstance("DiffieHellman");
            kpg.Initialize(prms);

            keyPair = kpg.GenerateKeyPair();
            keyAgree = KeyAgreement.GetInstance("DiffieHellman");
            // The agreement object is kept in a field so DecryptKeyExchange can finish it; calling
            // DecryptKeyExchange before this leaves keyAgree null, and the resulting exception is
            // caught and yields null.
            keyAgree.Init(keyPair.Private);

            var derBytes = keyPair.Public.GetEncoded();
            var decodedKey = DerConverter.DerConvert.Decode(derBytes);
            return ReadPublicKey(decodedKey);
        }
        catch (Exception ex)
        {
            Log.Error(nameof(DiffieHellmanAndroid), "CreateKeyExchange Exception: " + ex.Message);
            return null;
        }
    }

    // decrypt key exchange and return plain text
    public byte[] DecryptKeyExchange(byte[] keyEx)
    {
        try
        {
            var keyFactory = KeyFactory.GetInstance("DiffieHellman");
            // The peer's value is read as an unsigned big-endian integer and paired with the same
            // p and single-byte generator used for this side's key.
            var key = new DHPublicKeySpec(new BigInteger(1, keyEx), new BigInteger(1, p_), BigInteger.ValueOf((long)g_[0]));
            IPublicKey publicKey = keyFactory.GeneratePublic(key);

            // Passing true marks this as the last phase, so the secret comes from exactly two
            // parties.
            keyAgree.DoPhase(publicKey, true);
            return keyAgree.GenerateSecret();
        }
        catch (Exception ex)
        {
            Log.Error(nameof(DiffieHellmanAndroid), "DecryptKeyExchange Exception: " + ex.Message);
            return null;
        }
    }

    static byte[] DerAsnBitStringToByteArray(DerConverter.Asn.KnownTypes.DerAsnBitString bitString)
    {
        // Drops the first byte of the bit string's encoding and returns the remaining bytes.
        return bitString.Encode(null).Skip(1).ToArray();
    }

    #region IDisposable Support

    private bool disposedValue = false;

    public void Dispose()
    {
        Dispose(true);
    }

    private void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            disposedValue = true;
        }
    }
    #endregion
}
