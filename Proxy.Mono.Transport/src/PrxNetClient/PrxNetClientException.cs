using System;

namespace Proxy.Mono.Transport.PrxNetClient
{
	/// <summary>
	/// Base of the exceptions that the transport and wire protocol layers throw.
	/// </summary>
	public class PrxNetClientException : Exception
	{
		public PrxNetClientException()
		{
		}

		public PrxNetClientException(string msg, bool recoverable)
			: base(msg)
		{
			Recoverable = recoverable;
		}

		public PrxNetClientException(string msg, int hresult, bool recoverable)
			: this(msg, recoverable)
		{
			HResult = hresult;
		}

		/// <summary>Whether the connection may be tried again.</summary>
		public bool Recoverable { get; private set; }
	}

	/// <summary>The transport was closed, or is closing.</summary>
	public sealed class TransportClosedException : PrxNetClientException
	{
	}

	/// <summary>The transport was asked for a protocol or target it can't serve.</summary>
	public sealed class BadProtocolTargetException : PrxNetClientException
	{
	}

	/// <summary>The TLS handshake failed for another reason than an untrusted certificate.</summary>
	public sealed class FailedSSLAuthentication : PrxNetClientException
	{
	}
}
