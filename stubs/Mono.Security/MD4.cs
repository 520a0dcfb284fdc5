// Stand-in for Mono.Security's Mono.Security.Cryptography.MD4 (RFC 1320), handed on to
// BouncyCastle's MD4Digest.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Digests;

namespace Mono.Security.Cryptography
{
	public sealed class MD4 : HashAlgorithm
	{
		private readonly MD4Digest digest = new MD4Digest();

		private MD4()
		{
			HashSizeValue = 128;
		}

		public static new MD4 Create()
		{
			return new MD4();
		}

		public override void Initialize()
		{
			digest.Reset();
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			digest.BlockUpdate(array, ibStart, cbSize);
		}

		protected override byte[] HashFinal()
		{
			byte[] hash = new byte[digest.GetDigestSize()];
			digest.DoFinal(hash, 0);
			return hash;
		}
	}
}
