/*
 * Runs an outgoing (reverse) connection. It creates the application, encrypted only when an
 * authentication proxy is given, and starts it with a ConnectionInfo built from the arguments. The
 * base class then reports whether it was accepted or failed.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.Security;

namespace Proxy.Mono.Transport.PrxNetClient
{
	/// <summary>
	/// Класс обработки реверс-подключений.
	/// </summary>
	internal sealed class ProcessReverseConnection : ProcessConnectionBase
	{
		private InstanceLogger instanceLogger;

		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="crypto"></param>
		/// <param name="network"></param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public ProcessReverseConnection(Guid id, ICryptoV6 crypto, String network)
			: base(id, crypto, network)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StartReverseConnection(string station, int port, string protocol, string application,
			string reference, string item, MediumType readableStream, MediumType writableStream, int readableStreamProtocolVersion,
			IAuthenticationProxy authProxy, ProxyCertError certError, bool autoStart, bool autoStop, Guid? WorkstationHostID = null)
		{
			// authProxy alone decides encryption: with a null proxy the application gets no
			// cryptography, even if one was passed to the constructor.
			CreateApplication(authProxy != null, false, false);
			// ProtocolVersion and ActualProtocolVersion both start as the readable stream's
			// version. The proxy, the auto start/stop flags and the workstation host id go to
			// Connect next to the ConnectionInfo.
			ClientApp.Connect(new ConnectionInfo {
				Protocol = protocol, Port = port, Station = station, Application = application, Reference = reference, TargetItem = item,
				ReadableStream = readableStream, WritableStream = writableStream,
				ProtocolVersion = readableStreamProtocolVersion, ActualProtocolVersion = readableStreamProtocolVersion, CertErrorWithAction = certError
			}, authProxy, autoStart, autoStop, WorkstationHostID);
		}

		private InstanceLogger Log { [MethodImpl(MethodImplOptions.NoInlining)] get => instanceLogger ?? (instanceLogger = new InstanceLogger(Proxy.Debug.Log, this)); }
	}
}
