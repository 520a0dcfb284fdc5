using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Proxy.Mono.Transport.PrxNetClient {

	/// <summary>
	/// Helper that applies template to host name
	/// </summary>
	/// <remarks>
	/// Instances are <c>NOT</c> thread safe
	/// </remarks>
	public sealed class NetworkName {
		private System.Collections.Generic.Dictionary<String,String> networkNameMacroSubstitutions_;
		private String networknameTemplate;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public NetworkName() {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public NetworkName(NetworkName otherName) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetTemplate(String nameTemplate) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetMacroSubstitution(String key, String substitution) {
		}
	}
}
