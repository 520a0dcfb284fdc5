// Stand-in for Mono.Security's Mono.Security.Cryptography.DiffieHellmanManaged: Diffie-Hellman
// over the group (p, g) with System.Numerics.BigInteger. Public keys and the shared secret travel
// as minimal-length big-endian unsigned bytes.
using System;
using System.Security.Cryptography;
using BigInt = System.Numerics.BigInteger;

namespace Mono.Security.Cryptography
{
	public sealed class DiffieHellmanManaged : IDisposable
	{
		private BigInt p, g, x;

		// l is the length in bits of the private value; 0 (or a value not below p's length) takes
		// p's length less one. checkInput asks that p be odd and g lie in [2, p - 2].
		public DiffieHellmanManaged(byte[] p, byte[] g, int l, bool checkInput)
		{
			this.p = new BigInt(p, isUnsigned: true, isBigEndian: true);
			this.g = new BigInt(g, isUnsigned: true, isBigEndian: true);
			if (checkInput && (this.p.IsEven || this.g < 2 || this.g > this.p - 2))
				throw new CryptographicException("Invalid Diffie-Hellman parameters.");
			int bits = (int)this.p.GetBitLength() - 1;
			if (l > 0 && l < bits) bits = l;
			byte[] random = new byte[(bits + 7) / 8 + 1];
			do {
				RandomNumberGenerator.Fill(random);
				random[random.Length - 1] = 0; // little-endian: keeps the value positive
				x = new BigInt(random) % (BigInt.One << bits);
			} while (x < 2);
		}

		// This side's public value g^x mod p.
		public byte[] CreateKeyExchange()
		{
			return ToBytes(BigInt.ModPow(g, x, p));
		}

		// The shared secret peer^x mod p from the peer's public value.
		public byte[] DecryptKeyExchange(byte[] keyEx)
		{
			return ToBytes(BigInt.ModPow(new BigInt(keyEx, isUnsigned: true, isBigEndian: true), x, p));
		}

		public void Dispose()
		{
			x = BigInt.Zero;
		}

		private static byte[] ToBytes(BigInt value)
		{
			return value.ToByteArray(isUnsigned: true, isBigEndian: true);
		}
	}
}
