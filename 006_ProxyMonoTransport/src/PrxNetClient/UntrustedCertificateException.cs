using System.Net.Security;
using System.Runtime.CompilerServices;
using Proxy.Mono.Utility.PrxCom;
using Proxy.NetDotNet.Utility.PrxException;

namespace Proxy.Mono.Transport.PrxNetClient
{
	/// <summary>
	/// Экепшн сигнализирует о недоверенности сертификата шлюза Прокси-Порта.
	/// В CertError указывается причина недоверия.
	/// </summary>
	public sealed class UntrustedCertificateException : PrxNetClientException
	{
		private ProxyCertError certError;

		public ProxyCertError CertError { [MethodImpl(MethodImplOptions.NoInlining)] private set { } }
	}
}
