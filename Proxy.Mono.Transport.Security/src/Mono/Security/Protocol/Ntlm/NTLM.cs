/*
 * Defines NTLM flag bits and authentication levels; NTLMv2.cs combines these flags and selects
 * NTLMv2_only.
 */
using System;

namespace Mono.Security.Protocol.Ntlm {

	[Flags]
	public enum NtlmFlags
	{
		NegotiateUnicode = 0x00000001,
		NegotiateOem = 0x00000002,
		RequestTarget = 0x00000004,
		NegotiateNtlm = 0x00000200,
		NegotiateDomainSupplied = 0x00001000,
		NegotiateWorkstationSupplied = 0x00002000,
		NegotiateAlwaysSign = 0x00008000,
		NegotiateNtlm2Key = 0x00080000,
		Negotiate128 = 0x20000000,
		/// <summary>
		/// The unchecked cast is needed because 0x80000000 exceeds the int range of the enum and
		/// becomes its sign bit.
		/// </summary>
		Negotiate56 = unchecked((int)0x80000000)
	}

	public enum NtlmAuthLevel
	{
		LM_and_NTLM,
		LM_and_NTLM_and_try_NTLMv2_Session,
		NTLM_only,
		NTLMv2_only,
	}
}
