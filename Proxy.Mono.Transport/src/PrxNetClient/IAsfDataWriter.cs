using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.Security;

namespace Proxy.Mono.Transport.PrxNetClient
{
	public interface IAsfDataWriter
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		void UpgradeStream(Stream stream, bool isSecure, bool reqControlIdGuid);
		
		/// <summary>
		/// Order: 1. AsfMedControlReqStart, 2... OnAsfMedControlSetCompression
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendMediumControlReqStart(MediumType mediumId, UInt16 protocolVersion);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendMediumControlReqStop(MediumType mediumId);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendMediumControlSetCompression(MediumType mediumType,
			CompressionType compType,
			int compressionLevelOrMaximumModifier);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendMediumControlFyiControlIdGUID(MediumType mediumType, Guid controlIdGuid);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendMediumControlFyiActualProtocol(UInt16 actualProtocol);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendMediumStart(MediumType mediumId);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendMediumStop(MediumType mediumId);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendSysReqVersionCheck(UInt16[] supportedMajorVersions);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendSysFyiVersion(UInt16 myMajorVersion);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendSysFyiAcp(UInt32 acp);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendSysReqApplication(string appNameOrNull);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendSysFyiUserId(string userLogin, Guid accessProfileId);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendSysFyiUserIdEx(string userLogin, Guid accessProfileId, Guid proxyPortUserId, string deprecatedUserLogin = null);

		/// <summary>
		/// KcmdAsfSysReqConnect
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendSysReqConnect(ItemNameType nameType, string name);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendSysReqRevConnectId(string reverseConnectId);
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendSysFyiAppSinkAttached(string reverseConnectId);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendSysFyiErrorCode(int errorCode);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendSysReqEncryption(bool disableEncryption);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendSysFyiAppReferenceValue(string referenceValue);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendSysFyiAppOptions(APPOPTION[] kAppOptions);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendSysFyiShowMessage(MediumType producerMediumId, uint contextId, UInt16 contextClass, string message);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendSysFyiVersionDetail(UInt16 minSupportedMajorVersion, UInt16 revVersion, UInt16[] myExtCapabilityVector);

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendSysReqTLS();
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		Task SendSysFyiTLS();
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		Task SendKeepAliveAsync();

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SendSysFyiEnduserClientAddr(string ipAddr);

		[MethodImpl(MethodImplOptions.NoInlining)]
		Task SendDataAsync(byte[] outBuf, int offset, int count);

		[MethodImpl(MethodImplOptions.NoInlining)]
		Task FlushAsync();

		/// <summary>
		/// The ICrypto-object should have been initialized with keys
		/// derived from the sharedSecret and the sent/received
		/// soft-cookies (sent in ReqConnect and received in FyiUserId):
		/// Especially when using multiplexed gateway-connection 
		/// this allows to distinguish data-streams.
		/// 
		/// To be able to exchange data with the proxyport server,
		/// this ICrypto has to support EncryptToPartyB and
		/// DecryptFromPartyB functions.
		/// 
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void SetCryptography(ICryptoV6 cryptoStreams);


		/// <summary>
		/// From now on all future data written on
		/// this ASF-Stream shall be encrypted,
		/// especially ICrypto.SetCryptStreams
		/// have to be called before EnableEncryption
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void EnableEncryption();
	}
}
