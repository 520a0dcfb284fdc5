using System;
using System.Runtime.CompilerServices;

using Nito.AsyncEx;

using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility;
using PIBO = Proxy.Mt.Transport.IncomingByteOrder;
using PAD = Proxy.Mt.Transport.AsfDecoder;
using PFU = Proxy.Mt.Transport.FyiUtility;
using KEA = Proxy.Mt.Transport.KnownAppType;
using PCD = Proxy.Mt.Transport.SessionApi.CompressionDirective;
using PPE = Proxy.Mt.Protocol.ErrorMessages.ErrorCategory;
using PV3 = Proxy.Mt.Protocol.V7.Messages.AsfKeys.Internal;

// ASF data reader.
// Classifies incoming transport data into meaningful software events.


namespace Proxy.Mono.Transport.PrxNetClient
{
	internal sealed class AsfDataReader
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public AsfDataReader(IAsfMessagesAndDataHandler g) {
			this.asfHandler = g;
		}

		private ICryptoV6 ba;
		private IAsfMessagesAndDataHandler asfHandler;
		private AsfState parsingState = AsfState.NeedAsfOpcode;
		private int currentOpcode;
		private int messageSize;
		private int messageBytesLeft;
		private byte[] currentMessage;
		private bool decryptStream;
		private PrxLog.InstanceLogger instanceLogger;

		public ICryptoV6 Cryptography {
			get {
				return this.ba;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set {
				this.ba = value;
				this.decryptStream = value != null;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetCryptography(ICryptoV6 g) {
			this.Cryptography = g;
		}

		// System:FYI:ACP

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiAcp(byte[] g) {
			this.Log.ActionDebug(false, "Calling raise event.");
			this.asfHandler.RaiseEvent(null);
		}

		// System:FYI:ErrorCode

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiErrorCode(byte[] g) {
			int n = (int)PAD.Numeric(g, 0, g.Length);

			this.Log.ActionDebug(false, "Error code: " + n);
			this.asfHandler.RaiseEvent(new PPE.ErrorDesc(n));
		}

		// System:FYI:UserId

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiUserId(byte[] g) {
			int n = (int)PAD.Numeric(g, 0, g.Length);

			this.Log.ActionDebug(false, "user ident: " + n);
			this.asfHandler.RaiseEvent(new FyiMessage.SysFyiUserId(n));
		}

		// System:FYI:UserIdEx

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiUserIdEx(byte[] g) {
			Guid guid = PAD.Guid(g, 0, g.Length);

			this.asfHandler.RaiseEvent(new FyiMessage.SysFyiUserIdGuid(guid));
		}

		// System:VersionCheck

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysVersionCheck(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.SysVersionCheck((Mt.Protocol.ProtoVersion)PAD.Numeric(g, 0, 4)));
		}

		// System:FYI:Version

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiVersion(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.SysFyiVersion((Mt.Protocol.ProtoVersion)PAD.Numeric(g, 0, 4)));
		}

		// System:FYI:Keepalive

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiKeepAlive(byte[] g) {
			int n = (g.Length == 1) ? g[0] : 180;

			this.Log.ActionDebug(false, $"Keep Alive: { n } seconds");
			this.asfHandler.RaiseEvent(new FyiMessage.SysFyiKeepAlive(n));
		}

		// System:Req:Encryption

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysReqEncryption(byte[] g) {
			this.asfHandler.RaiseEvent(new ReqMessage.SysReqEncryption(
				new dhInitiate_V6 {
					p = PAD.Buffer(g, 0, g.Length / 3),
					g = PAD.Buffer(g, g.Length / 3, g.Length / 3),
					public_key = PAD.Buffer(g, 2 * (g.Length / 3), g.Length / 3)
				}));
		}

		// System:Setting:Encryption

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysSetEncryption(byte[] g) {
			dhCredentials_V6 dhc = new dhCredentials_V6 {
				random = PAD.Buffer(g, 0, g.Length / 2),
				hmac = PAD.Buffer(g, g.Length / 2, g.Length / 2)
			};
			this.asfHandler.RaiseEvent(new ReqMessage.SysSetEncryption(dhc));
		}

		// System:Req:Application

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysReqApplication(byte[] g) {
			KEA kea = (KEA)PAD.Numeric(g, 0, 2);

			this.asfHandler.RaiseEvent(new ReqMessage.SysReqAppHost(
				kea,
				((kea == KEA.kV3270) && (g.Length > 2))
					? PAD.String(g, 2, g.Length)
					: null));
		}

		// System:FYI:Applications

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiApplications(byte[] g) {
			KEA[] keaList = new KEA[g.Length / 2];

			for (int index = 0; index <= keaList.GetUpperBound(0); index++)
				keaList[index] = (KEA)PAD.Numeric(g, index * 2, 2);

			this.asfHandler.RaiseEvent(new ReqMessage.SysFyiAppHosts(keaList));
		}

		// System:FYI:ConnectProgress

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiConnectProgress(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.SysFyiConnectProgress(PAD.String(g, 0, g.Length)));
		}

		// System:FYI:AppSinkAttached

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiAppSinkAttached(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.SysFyiSinkAttached(g[0] != 0));
		}

		// System:FYI:ViewerEnteredJoint:int64

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiViewerEnteredJointI64(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.SysFyiViewerEnteredJoint((int)PAD.Numeric(g, 0, g.Length)));
		}

		// System:FYI:ViewerLeftJoint:int64

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiViewerLeftJointI64(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.SysFyiViewerLeftJoint((int)PAD.Numeric(g, 0, g.Length)));
		}

		// System:FYI:ViewerEnteredJoint:Guid

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiViewerEnteredJointGuid(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.SysFyiViewerEnteredJointGuid(PAD.Guid(g, 0, g.Length)));
		}

		// System:FYI:ViewerLeftJoint:Guid

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiViewerLeftJointGuid(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.SysFyiViewerLeftJointGuid(PAD.Guid(g, 0, g.Length)));
		}

		// System:FYI:ActiveID:Guid

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiActiveIdGuid(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.SysFyiActiveIdGuid(PAD.Guid(g, 0, g.Length)));
		}

		// System:FYI:ActiveID:int64

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiActiveIdI64(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.SysFyiActiveIdI64(g.Length < 8 ? 0L : (long)PAD.Numeric(g, 0, 8)));
		}

		// System:FYI:VersionDetail

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiVersionDetail(byte[] g) {
			Mt.Protocol.ProtoVersion protoVersion = (Mt.Protocol.ProtoVersion)PAD.Numeric(g, 0, 4);
			int major = (int)PAD.Numeric(g, 4, 4);           // version.major
			int minor = (int)PAD.Numeric(g, 8, 4);           // version.minor
			int build = (int)PAD.Numeric(g, 12, 4);          // version.build
			int flags = (int)PAD.Numeric(g, 16, g.Length);   // version.flags

			this.asfHandler.RaiseEvent(new FyiMessage.SysFyiVersionDetail(protoVersion, major, minor, build, flags));
		}

		// System:FYI:AppOptions

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiAppOptions(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.SysFyiAppOptions(
				PFU.UnpackBinaryFlags(g[0]),
				(uint)g[1]));
		}

		// System:FYI:EndOfSession

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiEndOfSession(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.SysFyiEndOfSession(PPE.ErrorDesc.Decode(PAD.Numeric(g, 0, g.Length))));
		}

		// System:FYI:SessionLength

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiSessionLength(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.SysFyiSessionLength(
				((g.Length >= 4) ? ((long)PAD.Numeric(g, 0, 4)) : 0)));
		}

		// System:FYI:TrialInformation

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiTrialInformation(byte[] g) {
			int days = (int)PAD.Numeric(g, 0, 2);
			string itmCode = PAD.String(g, 2, g.Length);

			this.asfHandler.RaiseEvent(new FyiMessage.SysFyiTrialInformation(days, itmCode));
		}

		// System:FYI:NonFatalError

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiNonFatalError(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.SysFyiNonFatalError(PAD.String(g, 0, g.Length)));
		}

		// System:Req:PauseTime

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysReqPauseTime(byte[] g) {
			this.asfHandler.RaiseEvent(new ReqMessage.SysReqPauseTime());
		}

		// System:Req:ResumeTime

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysReqResumeTime(byte[] g) {
			this.asfHandler.RaiseEvent(new ReqMessage.SysReqResumeTime());
		}

		// System:Req:AppOptions

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysReqAppOptions(byte[] g) {
			this.asfHandler.RaiseEvent(new ReqMessage.SysReqAppOptions(PFU.UnpackBinaryFlags(g[0])));
		}

		// int16:Stop

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumStop(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.MsgFyiStop());
		}

		// int16:Start

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumStart(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.MsgFyiStart());
		}

		// int16:Change

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumChange(byte[] g) {
			this.asfHandler.RaiseEvent(new ReqMessage.MsgReqChgRenderProtocol((PV3.ImageProtocol)g[0]));
		}

		// int16:Control

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumControl(byte[] g) {
			this.asfHandler.RaiseEvent(new ReqMessage.MsgReqChgControlMode((PV3.ControlMode)g[0]));
		}

		// int16:Req:Start

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumReqStart(byte[] g) {
			this.asfHandler.RaiseEvent(new ReqMessage.MsgReqStart((PV3.ImageProtocol)g[0]));
		}

		// int16:Req:Stop

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumReqStop(byte[] g) {
			this.asfHandler.RaiseEvent(new ReqMessage.MsgReqStop());
		}

		// int16:Set:Compression

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumSetCompression(byte[] g) {
			//Desired state requested by the viewer
			this.asfHandler.RaiseEvent(new ReqMessage.MsgReqSetCompression((PCD)g[0]));  
		}

		// int32:fyi:actualProtocol

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumFyiActualProtocol(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.MsgFyiActualRenderer((PV3.ImageProtocol)((PAD.Numeric(g, 0, 4) >> 24) & 0xFF)));
		}

		// int64:Req:RestrictRights

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumRestrictRights(byte[] g) {
			this.asfHandler.RaiseEvent(new ReqMessage.MsgReqConfineRights((UInt64)PAD.Numeric(g, 0, 8)));
		}

		// metadata

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumFyiMetadata(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.MsgFyiProtoMetadata(g));
		}

		// dimensions:fyi:actualScreenParameters

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumFyiActualScreenParameters(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.MsgFyiActualRendererParameters((int)PAD.Numeric(g, 0, 2), (int)PAD.Numeric(g, 2, 2)));
		}

		// fyi:screenResolution

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumFyiScreenResolution(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.MsgFyiScreenResolution((int)PAD.Numeric(g, 0, 2), (int)PAD.Numeric(g, 2, 2)));
		}

		// fyi:screenComplete

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumFyiScreenComplete(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.MsgFyiScreenComplete());
		}

		// fyi:controlIdGuid

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumFyiControlIdGuid(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.MsgFyiControlIdGuid(PAD.Guid(g, 0, g.Length)));
		}

		// fyi:controlIdI64

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumFyiControlIdI64(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.MsgFyiControlIdI64(g.Length < 8 ? 0L : (long)PAD.Numeric(g, 0, 8)));
		}

		// fyi:ShowMessage

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumFyiShowMessage(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.MsgFyiShowMessage(PAD.String(g, 0, g.Length)));
		}

		// download:Req:Autocheckpoint

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumRequestAutocheckpoint(byte[] g) {
			this.asfHandler.RaiseEvent(new ReqMessage.MsgReqAutoCheckpoint(PFU.UnpackBinaryFlags(g[0])));
		}

		// dimensions:Req:ScreenParameters

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumRequestScreenparameters(byte[] g) {
			this.asfHandler.RaiseEvent(new ReqMessage.MsgReqRendererResolution((int)PAD.Numeric(g, 0, 2), (int)PAD.Numeric(g, 2, 2)));
		}

		// download:Req:Command

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumRequestCommand(byte[] g) {
			this.asfHandler.RaiseEvent(new ReqMessage.MsgReqCommand(PAD.String(g, 0, g.Length)));
		}

		// ASF timer pulse

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnAsfTick(byte[] g) {
			this.asfHandler.RaiseEvent(new SpMessage.MsgDataTimerPulse());
		}

		// System:FYI:Time

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnAsfTime(byte[] g) {
			this.asfHandler.RaiseEvent(new FyiMessage.AsfFyiTime((int)PAD.Numeric(g, 0, 4)));
		}

		private PrxLog.InstanceLogger Log {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get {
				if (this.instanceLogger != null)
					return this.instanceLogger;

				return this.instanceLogger = PrxLog.Instance.GetLogger(LogScope.AsfDataReader);
			}
		}

		private enum AsfState {
			NeedAsfOpcode,
			NeedAsfSize,
			NeedAsfMessageBytes,
			NeedAsfDataBytes
		}
	}
}
