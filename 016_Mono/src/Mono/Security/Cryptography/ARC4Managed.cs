using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Mono.Security.Cryptography
{
	/// <summary>
	/// A secure (managed) implementation of the ARCFOUR algorithm
	/// </summary>
	public sealed partial class ARC4Managed : RC4, ICryptoTransform
	{
		/// <summary>
		/// Constructs a new ARC4Managed object
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public ARC4Managed()
		{
		}

		/// <summary>
		/// Releases resources held by the object
		/// </summary>
		/// 
		/// <param name="g">Disposing (true), or disposed (false)</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override sealed void Dispose (bool g)
		{
		}

		/// <summary>
		/// Only the setter is overridden here, so reading Key still uses the getter inherited from
		/// RC4 and SymmetricAlgorithm.
		/// </summary>
		public override sealed byte[] Key 
		{ 
			[MethodImpl(MethodImplOptions.NoInlining)]
			set 
			{
			}
		}

		// we need to override because we can't rely on the base class to call our
		// property (and our Key generation)
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override sealed void GenerateIV () 
		{
		}

		// we need to override because we can't rely on the base class to call our
		// property (and our Key generation)
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override sealed void GenerateKey () 
		{
		}
		
		/// <summary>
		/// The class is sealed and this method is private, so only code inside ARC4Managed can call
		/// it.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void KeySetup(byte[] g)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void CheckInput (byte[] g, int p, int z) 
		{
		}
	}
}
