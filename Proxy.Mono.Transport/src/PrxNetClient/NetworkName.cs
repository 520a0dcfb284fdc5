using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Proxy.Mono.Transport.PrxNetClient {

	/// <summary>
	/// Helper that applies template to host name: each %KEY% in the template (key in any case) is
	/// replaced by the substitution set for KEY; a macro without one stays as written.
	/// </summary>
	/// <remarks>
	/// Instances are <c>NOT</c> thread safe
	/// </remarks>
	public sealed class NetworkName {
		private System.Collections.Generic.Dictionary<String,String> networkNameMacroSubstitutions_;
		private String networknameTemplate;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public NetworkName() {
			networkNameMacroSubstitutions_ = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
			networknameTemplate = "";
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public NetworkName(NetworkName otherName) {
			networkNameMacroSubstitutions_ = new Dictionary<String, String>(otherName.networkNameMacroSubstitutions_, StringComparer.OrdinalIgnoreCase);
			networknameTemplate = otherName.networknameTemplate;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetTemplate(String nameTemplate) {
			networknameTemplate = nameTemplate ?? "";
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetMacroSubstitution(String key, String substitution) {
			networkNameMacroSubstitutions_[key] = substitution ?? "";
		}

		public override String ToString() {
			return System.Text.RegularExpressions.Regex.Replace(networknameTemplate, "%([^%]+)%",
				m => networkNameMacroSubstitutions_.TryGetValue(m.Groups[1].Value, out String value) ? value : m.Value);
		}
	}
}
