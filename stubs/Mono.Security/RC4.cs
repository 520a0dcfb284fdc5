// Stand-in for Mono.Security's Mono.Security.Cryptography.RC4 (the abstract RC4 algorithm class
// that 016's ARC4Managed derives from). RC4 is a stream cipher: 128-bit key by default, keys of
// 40 to 2048 bits, a nominal 64-bit block and no IV.
using System;
using System.Security.Cryptography;

namespace Mono.Security.Cryptography
{
	public abstract class RC4 : SymmetricAlgorithm
	{
		protected RC4()
		{
			KeySizeValue = 128;
			BlockSizeValue = 64;
			FeedbackSizeValue = BlockSizeValue;
			LegalBlockSizesValue = new[] { new KeySizes(64, 64, 0) };
			LegalKeySizesValue = new[] { new KeySizes(40, 2048, 8) };
		}

		// RC4 has no IV: the value is empty and a value set is ignored.
		public override byte[] IV
		{
			get { return Array.Empty<byte>(); }
			set { }
		}
	}
}
