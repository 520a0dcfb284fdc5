// Stand-in for the DerConverter package (not served): decodes DER into DerAsnType trees over
// System.Formats.Asn1, with only what DiffieHellmanAndroid reads from an X.509 public key: SEQUENCE,
// OBJECT IDENTIFIER, BIT STRING and INTEGER. Encode() gives a value's content octets.
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using DerConverter.Asn;
using DerConverter.Asn.KnownTypes;

namespace DerConverter
{
    public static class DerConvert
    {
        // Decodes the first DER value in data.
        public static DerAsnType Decode(byte[] data) => Decode(new ReadOnlyMemory<byte>(data));

        static DerAsnType Decode(ReadOnlyMemory<byte> data)
        {
            Asn1Tag tag = Asn1Tag.Decode(data.Span, out _);
            AsnDecoder.ReadEncodedValue(data.Span, AsnEncodingRules.DER, out int offset, out int length, out _);
            byte[] content = data.Slice(offset, length).ToArray();
            if (tag.HasSameClassAndValue(Asn1Tag.Sequence))
            {
                var items = new List<DerAsnType>();
                for (ReadOnlyMemory<byte> rest = content; rest.Length > 0;)
                {
                    AsnDecoder.ReadEncodedValue(rest.Span, AsnEncodingRules.DER, out _, out _, out int consumed);
                    items.Add(Decode(rest.Slice(0, consumed)));
                    rest = rest.Slice(consumed);
                }
                return new DerAsnSequence(items.ToArray(), content);
            }
            if (tag.HasSameClassAndValue(Asn1Tag.Integer)) return new DerAsnInteger(content);
            if (tag.HasSameClassAndValue(Asn1Tag.PrimitiveBitString)) return new DerAsnBitString(content);
            if (tag.HasSameClassAndValue(Asn1Tag.ObjectIdentifier))
            {
                string oid = AsnDecoder.ReadObjectIdentifier(data.Span, AsnEncodingRules.DER, out _);
                return new DerAsnObjectIdentifier(oid.Split('.').Select(int.Parse).ToArray(), content);
            }
            throw new NotSupportedException("DER tag not supported: " + tag);
        }
    }
}

namespace DerConverter.Asn
{
    public abstract class DerAsnType
    {
        readonly byte[] content;

        protected DerAsnType(byte[] content) { this.content = content; }

        // The content octets (tag and length left off); the encoder argument is not used.
        public byte[] Encode(object encoder = null) => (byte[])content.Clone();
    }
}

namespace DerConverter.Asn.KnownTypes
{
    public class DerAsnSequence : DerAsnType
    {
        internal DerAsnSequence(DerAsnType[] value, byte[] content) : base(content) { Value = value; }

        public DerAsnType[] Value { get; }
    }

    public class DerAsnObjectIdentifier : DerAsnType
    {
        internal DerAsnObjectIdentifier(int[] value, byte[] content) : base(content) { Value = value; }

        public int[] Value { get; }
    }

    public class DerAsnBitString : DerAsnType
    {
        internal DerAsnBitString(byte[] content) : base(content) { }
    }

    public class DerAsnInteger : DerAsnType
    {
        internal DerAsnInteger(byte[] content) : base(content) { }
    }
}
