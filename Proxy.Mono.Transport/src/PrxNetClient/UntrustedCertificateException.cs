/*
 * Wraps a ProxyCertError for an untrusted gateway certificate, puts the certificate name and error
 * code into the message, and passes that code as HResult with Recoverable false.
 */
using System.Net.Security;
using System.Runtime.CompilerServices;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.PrxNetClient
{
	/// <summary>
	/// Экепшн сигнализирует о недоверенности сертификата шлюза Прокси-Порта.
	/// В CertError указывается причина недоверия.
	/// </summary>
	public sealed class UntrustedCertificateException : PrxNetClientException
	{
		private ProxyCertError certError;

		/// <summary>
		/// If Cert is null, the ?. leaves the name empty in the message; Error is printed as eight
		/// hex digits, so 5 becomes 0x00000005.
		/// </summary>
		public UntrustedCertificateException(ProxyCertError certError)
			: base(string.Format("The gateway's certificate {0} is not trusted (0x{1:X8})", certError.Cert?.Name, certError.Error), certError.Error, false)
		{
			CertError = certError;
		}

		public ProxyCertError CertError { get { return certError; } [MethodImpl(MethodImplOptions.NoInlining)] private set { certError = value; } }
	}
}
