/*
 * Plain holders with public byte-array fields and no logic: one with p, g, public_key and random,
 * one with public_key and random, and one with random and hmac, which callers fill and read
 * directly.
 */
namespace Proxy.Mono.Transport.Security {
	using System.Runtime.CompilerServices;

	public sealed class dhInitiate_V6 {
		[MethodImpl(MethodImplOptions.NoInlining)]
		public dhInitiate_V6 () { }

		public byte[] p, g, public_key, random;
	}

	public sealed class dhRespond_V6 {
		[MethodImpl(MethodImplOptions.NoInlining)]
		public dhRespond_V6 () { }

		public byte[] public_key, random;
	}

	public sealed class dhCredentials_V6 {
		[MethodImpl(MethodImplOptions.NoInlining)]
		public dhCredentials_V6 () { }

		public byte[] random, hmac;
	}
}
