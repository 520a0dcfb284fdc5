/*
 * The other half of DiffieHellmanAndroid: reading the raw public value out of the DER-encoded
 * X.509 key (joined from the older 013 head's copy of this class).
 */
using DerConverter;
using DerConverter.Asn;
using DerConverter.Asn.KnownTypes;

namespace BrideNor.Droid;

public partial class DiffieHellmanAndroid
{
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
}
