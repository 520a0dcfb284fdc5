/*
 * Dispatches host-function RPC requests arriving over the message server and answers each one
 * through the reply target. Request decodes the message into an RpcCommand, switches on its
 * function number, pulls positional arguments out of the params object array, forwards most
 * actions to the HostMessageServer connection or the Server singleton, and sends exactly one reply
 * per request. Reverse-connect requests go through RequestReverseConnect. It checks the license,
 * looks up stream settings in the shared static mappingTable, then blocks on a wait handle until
 * Server signals that the reverse connection arrived or thirty seconds pass.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Asf = Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Host.PhServer
{
	/// <summary>
	/// Registered once by Init; the same instance serves every connection, so per-request state
	/// lives only in locals and the static mapping table.
	/// </summary>
	public class HostRpcServer : IMsgSrvRequestTarget
	{
		private const ulong LogMask = 0x120000;

		InstanceLogger	instanceLogger;

		/// <summary>
		/// Creates the logger on first use and reuses it afterwards; no locking is done.
		/// </summary>
		InstanceLogger Log
		{
			get
			{
				if (instanceLogger == null)
					instanceLogger = new InstanceLogger(Debug.Log, this);
				return instanceLogger;
			}
		}

		/// <summary>
		/// Maps an app name to the reverse-connect app, stream types and flags used by
		/// RequestReverseConnect; the table compares keys with current-culture case-insensitive
		/// rules, matching the string checks there.
		/// </summary>
		private	static	Dictionary<string, BagOfParams> mappingTable = new Dictionary<string, BagOfParams>(StringComparer.CurrentCultureIgnoreCase) {
			{ "cRC2", new BagOfParams("rev-cRC2", Asf.MediumType.MEDIUM_INPUTCONTROL, Asf.MediumType.MEDIUM_SCREENDISPLAY, 2, false, false)},
			{ "cRC*", new BagOfParams("rev-cRC2", Asf.MediumType.MEDIUM_INPUTCONTROL, Asf.MediumType.MEDIUM_SCREENDISPLAY, 2, false, false)},
			{ "cFT", new BagOfParams("rev-cFT", Asf.MediumType.MEDIUM_FILETRANSFER_CLIENT, Asf.MediumType.MEDIUM_FILETRANSFER_SERVER) },
			{ "cRP", new BagOfParams("rev-cRP", Asf.MediumType.MEDIUM_OTHERDATA_ONE_DATA, Asf.MediumType.MEDIUM_OTHERDATA_TWO_DATA) },
			{"cCL",	new BagOfParams("rev-cCL", Asf.MediumType.MEDIUM_CLIPBOARDTRANSFER_CLIENT, Asf.MediumType.MEDIUM_CLIPBOARDTRANSFER_SERVER, 4, true, false) },
			{"cHD", new BagOfParams("rev-cHA", Asf.MediumType.MEDIUM_HOSTDATA_CLIENT, Asf.MediumType.MEDIUM_HOSTDATA_SERVER, 7) },
			{"cCH",	new BagOfParams("rev-cCH", Asf.MediumType.MEDIUM_TERMINAL_CLIENT, Asf.MediumType.MEDIUM_TERMINAL_SERVER) },
			{"cMP4", new BagOfParams("rev-cMP4", Asf.MediumType.MEDIUM_MOBILEHOSTMEDIA_CLIENT, Asf.MediumType.MEDIUM_MOBILEHOSTMEDIA_SERVER, 3, true, false) },
			{"cTM", new BagOfParams("rev-cTM", Asf.MediumType.MEDIUM_OTHERDATA_ONE_DATA, Asf.MediumType.MEDIUM_OTHERDATA_TWO_DATA, 1, false, false) }
		};

		public static void Init(RpcDirectory directory)
		{
			// A fresh server instance is registered under the HostFunctions function group, so all
			// host-function calls are routed to Request.
			directory.RegisterServer((uint)ProxyFunction.HostFunctions, new HostRpcServer());
		}

		public int Request(Message request, IMsgSrvReplyTarget replyTarget)
		{
			// The reply target is assumed to also be the message server that received the request;
			// several cases further cast it to HostMessageServer or MessageServer.
			IMsgSrvMessageServer hostServer = (IMsgSrvMessageServer)replyTarget;
			ConnectionInfo ci = hostServer.CurrentConnection;
			RpcCommand command = new RpcCommand(request);

			// Each case reads its arguments by position from the params array, so a missing
			// argument or one of the wrong boxed type throws rather than producing an error reply.
			switch (command.Function) {
			case (uint)HostFunctions.GetWorkstationID:
			{
				Log.WriteInfo(LogMask, "Request got proxygwFnExchangeIDs");
				RpcReply reply = new RpcReply((int)ReturnValue.Success);
				// Unlike most cases, this reply carries a parameter: the workstation ID text
				// wrapped in braces, built with a full RpcReply message.
				reply.AddReplyParam("{" + Proxy.Mono.Utility.PrxConfig.WorkstationConfig.Instance.WorkstationId.ToString() + "}");
				Message replyMessage = new Message(request.ID, (uint)MsgFlags.Response, reply.GetBytes());
				replyTarget.Reply(replyMessage);
			}
			break;
			case (uint)HostFunctions.SetAppName:
			{
				string appName = (string)((object[])command.Params)[0];
				Log.WriteInfo(LogMask, "Request got hostFnSetAppName(\"{0}\")", appName);
				((HostMessageServer)hostServer).SetAppName(appName);
				RpcServer.Reply((int)ReturnValue.Success, request.ID, replyTarget);
				break;
			}

			case (uint)HostFunctions.ReEvaluateSecurityModel:
			{
				Log.WriteInfo(LogMask, "Request got hostFnReEvaluateSecurityModel");
				((HostMessageServer)hostServer).ReEvaluateSecurityModel();
				RpcServer.Reply((int)ReturnValue.Success, request.ID, replyTarget);
			}
			break;

			case (uint)HostFunctions.MarkHostStatusProcessComplete:
			{
				// The first argument arrives as an int and becomes true only when positive, so 1
				// gives true while 0 or -1 gives false.
				bool setTS = (((int)((object[])command.Params)[0]) > 0);
				int port = (int)((object[])command.Params)[1];
				int dataPort = (int)((object[])command.Params)[2];
				Log.WriteInfo(LogMask, "Request got hostFnMarkHostStatusProcessComplete({0}, {1}, {2})",
					setTS, port, dataPort);
				((HostMessageServer)hostServer).MarkHostStatusProcessComplete(setTS, port, dataPort);
				RpcServer.Reply((int)ReturnValue.Success, request.ID, replyTarget);
			}
			break;

			case (uint)HostFunctions.MarkAsGWSControlConnection:
			{
				Log.WriteInfo(LogMask, "Request got hostFnMarkAsGWSControlConnection");
				((HostMessageServer)hostServer).MarkAsGWSControlConnection();
				RpcServer.Reply((int)ReturnValue.Success, request.ID, replyTarget);
			}
			break;

			case (uint)HostFunctions.EnableNotifications:
			{
				int nCode = (int)((object[])command.Params)[0];
				int nValue = (int)((object[])command.Params)[1];
				Log.WriteInfo(LogMask, "Request got hostFnEnableNotifications({0}, {1})", nCode, nValue);
				// Only logs the two values and reports Success.
				RpcServer.Reply((int)ReturnValue.Success, request.ID, replyTarget);
			}
			break;

			case (uint)HostFunctions.EnableChangeNotifications:
			{
				int nIsEnabled = (int)((object[])command.Params)[0];
				int nType = (int)((object[])command.Params)[1];
				string strHostName = (string)((object[])command.Params)[2];
				int port = (int)((object[])command.Params)[3];
				Log.WriteInfo(LogMask, "Request got hostFnEnableChangeNotifications({0}, {1}, {2}, {3})",
					nIsEnabled, nType, strHostName, port);
				// Like the previous case, this only logs its four arguments and reports Success.
				RpcServer.Reply((int)ReturnValue.Success, request.ID, replyTarget);
			}
			break;

			case (uint)HostFunctions.RequestReverseConnect:
			{
				long i64ID = (long)((object[])command.Params)[0];
				string strApp = (string)((object[])command.Params)[1];
				Log.WriteInfo(LogMask, "Request got hostFnRequestReverseConnect({0}, {1})", i64ID, strApp);
				// The int from RequestReverseConnect is sent directly as the reply status.
				RpcServer.Reply(RequestReverseConnect(i64ID, strApp, ci), request.ID, replyTarget);
			}
			break;
			case (uint)HostFunctions.RequestReverseConnectEx:
			{
				long i64ID = (long)((object[])command.Params)[0];
				string strApp = (string)((object[])command.Params)[1];
				Log.WriteInfo(LogMask, "Request got hostFnRequestReverseConnectEx({0}, {1})", i64ID, strApp);
				int rc = RequestReverseConnect(i64ID, strApp, ci);
				RpcReply reply = new RpcReply(rc);
				// The Ex variant returns the same code twice, as the reply status and as a reply
				// parameter, so a caller can read it from either place.
				reply.AddReplyParam((int)rc);
				Message replyMessage = new Message(request.ID, (uint)MsgFlags.Response, reply.GetBytes());
				replyTarget.Reply(replyMessage);
			}
			break;

			case (uint)HostFunctions.StopHostInstance:
			{
				Log.WriteInfo(LogMask, "Request got hostFnStopHostInstance");
				HostServerPlatform platform = HostModuleState.Instance.ServerPlatform;
				string context = null;
				((HostMessageServer)hostServer).ApplicationParameters.TryGetValue("context", out context);
				// Unimplemented is returned only when no context is set and the platform is the
				// default value; any context or non-default platform leads to a stop.
				if ((context == null || context == "") && platform == default(HostServerPlatform)) {
					RpcServer.Reply(unchecked((int)ReturnValue.Unimplemented), request.ID, replyTarget);
				}
				else {
					// The Success reply is sent before the stop notice is raised; the context
					// passed along may still be null when only the platform check passed.
					RpcServer.Reply((int)ReturnValue.Success, request.ID, replyTarget);
					Server.Instance.NotifyStopHostInstance(context);
				}
			}
			break;
			case (uint)HostFunctions.TerminateConnection:
			{
				Log.WriteInfo(LogMask, "Request got hostFnTerminateConnection");
				string context = null;
				((HostMessageServer)hostServer).ApplicationParameters.TryGetValue("context", out context);
				// A missing or empty context falls back to "Root", as in the screen-capture cases
				// below.
				if (context == null || context == "")
					context = "Root";
				// The bool from TerminateConnection becomes Success when true and ConnectionClosed
				// when false.
				RpcServer.Reply((int)(Server.Instance.TerminateConnection((int)ErrorPool.GatewayConnectionTerminatedErrorCode.RebootOnExit,
					context) ? ReturnValue.Success : ReturnValue.ConnectionClosed),
					request.ID, replyTarget);
				break;
			}
			case (uint)HostFunctions.ResendHostStatusToGateways:
			{
				Log.WriteInfo(LogMask, "Request got hostFnResendHostStatusToGateways");
				Server.StatusReport.UpdateStatusReportAtInterrupt(
						(uint)StatusReportEventFlags.resend);
				RpcServer.Reply((int)ReturnValue.Success, request.ID, replyTarget);
				break;
			}

			case (uint)HostFunctions.TestGatewayConnection:
			{
				string strGateway = (string)((object[])command.Params)[0];
				string strGatewayGuid = (string)((object[])command.Params)[1];
				Log.WriteInfo(LogMask, "Request got hostFnTestGatewayConnection({0}, {1})", strGateway, strGatewayGuid);
				// The gateway string is split into protocol and port, and a one-off
				// status-reporting client then tests that gateway on behalf of this connection.
				ProtocolAndPort pap = new ProtocolAndPort(strGateway);
				TestStatusReportingClient testHttpClient = new TestStatusReportingClient(
					pap.Protocol,
					pap.Port,
					strGatewayGuid,
					null,
					(MessageServer)hostServer);
				RpcServer.Reply((int)testHttpClient.TestGatewayConnection(null), request.ID, replyTarget);
				break;
			}
			case (uint)HostFunctions.PauseScreenCapture:
			{
				Log.WriteInfo(LogMask, "Request got hostFnPauseScreenCapture");
				
				string context = null;
				((HostMessageServer)hostServer).ApplicationParameters.TryGetValue("context", out context);
				if (context == null || context == "")
					context = "Root";

				// Params: 1. Session ID, 2. Agent ID 3. Mirroring type 4. Duration
				uint uiSessionID = (uint)(int)((object[])command.Params)[0];
				// The session ID arrives as a boxed int and is reinterpreted as uint; the later
				// unchecked cast restores the same bits, so -1 becomes 4294967295 and then -1
				// again.
				string strAgentID = (string)((object[])command.Params)[1];
				int type = (int)((object[])command.Params)[2];
				int durationInSec = (int)((object[])command.Params)[3];

				// Type and duration are limited to unsigned byte values (0-255)
				byte[] ids = ((HostMessageServer)hostServer).ID.ToByteArray();
				long id64 = BitConverter.ToInt64(ids, 0);
				long inst = BitConverter.ToInt64(ids, 8);
				long id = unchecked(id64 ^ inst);
				// Only the first byte of each int's BitConverter form is sent; on little-endian
				// platforms that is the low byte, so a duration of 300 becomes 44.
				RpcServer.Reply(Server.Instance.PauseScreenCapture(context,
					unchecked((int)uiSessionID),
					strAgentID,
					BitConverter.GetBytes(type)[0],
					BitConverter.GetBytes(durationInSec)[0],
					id) ?
						(int)ReturnValue.Success :
						(int)ReturnValue.ConnectionClosed, request.ID, replyTarget);
				break;
			}
			case (uint)HostFunctions.ResumeScreenCapture:
			{
				Log.WriteInfo(LogMask, "Request got hostFnResumeScreenCapture");
				
				string context = null;
				((HostMessageServer)hostServer).ApplicationParameters.TryGetValue("context", out context);
				if (context == null || context == "")
					context = "Root";

				// Builds the same folded 64-bit ID as the pause case, so a resume can be matched
				// to the pause that this connection issued.
				byte[] ids = ((HostMessageServer)hostServer).ID.ToByteArray();
				long id64 = BitConverter.ToInt64(ids, 0);
				long inst = BitConverter.ToInt64(ids, 8);
				long id = unchecked(id64 ^ inst);
				RpcServer.Reply(Server.Instance.ResumeScreenCapture(context, id) ?
						(int)ReturnValue.Success :
						(int)ReturnValue.ConnectionClosed, request.ID, replyTarget);
				break;
			}

			default:		
				// Any function number not handled above is logged and answered with Unimplemented.
				Log.WriteInfo(LogMask, "Request got {0} returning E_NOTIMPL", command.Function);
				RpcServer.Reply(unchecked((int)ReturnValue.Unimplemented), request.ID, replyTarget);
				break;
			}

			// Always returns 0; the outcome of each request is carried only by the reply already
			// sent.
			return 0;
		}

		/// <summary>
		/// Returns 0 when the reverse connection is signalled in time, CAP_E_USE_NOT_LICENSED when
		/// the app is not licensed, or ConnectionTimeOut after thirty seconds without a signal.
		/// </summary>
		int RequestReverseConnect(long i64ID, string strApp, ConnectionInfo ci)
		{
			// Reads the capability bits for 'C'; each accepted app name needs its own bit set, and
			// any other name is rejected outright.
			uint protocolValue = License.Instance.CheckCapability('C');

			if (String.Equals(strApp, "cRC2", StringComparison.CurrentCultureIgnoreCase)) {	
				if ((protocolValue & (uint)PhConnectionLicense.ConnectionCapability.ConnectionCapabilityRemoteAccess) != (uint)PhConnectionLicense.ConnectionCapability.ConnectionCapabilityRemoteAccess)
					return (int)ReturnValue.CAP_E_USE_NOT_LICENSED;
			}
			else if (String.Equals(strApp, "cMP4", StringComparison.CurrentCultureIgnoreCase)) {			
				if ((protocolValue & (uint)PhConnectionLicense.ConnectionCapability.ConnectionCapabilityMailbox) != (uint)PhConnectionLicense.ConnectionCapability.ConnectionCapabilityMailbox)
					return (int)ReturnValue.CAP_E_USE_NOT_LICENSED;
			}
			else if (String.Equals(strApp, "cHD", StringComparison.CurrentCultureIgnoreCase)) {	
				if ((protocolValue & (uint)PhConnectionLicense.ConnectionCapability.ConnectionCapabilityProxyRC) != (uint)PhConnectionLicense.ConnectionCapability.ConnectionCapabilityProxyRC)
					return (int)ReturnValue.CAP_E_USE_NOT_LICENSED;
			}
			else if (string.Equals(strApp, "cCL", StringComparison.CurrentCultureIgnoreCase)) {
				if ((protocolValue & (uint)PhConnectionLicense.ConnectionCapability.ConnectionCapabilityClipboard) != (uint)PhConnectionLicense.ConnectionCapability.ConnectionCapabilityClipboard)
					return (int)ReturnValue.CAP_E_USE_NOT_LICENSED;
			}
			else if (string.Equals(strApp, "cTM", StringComparison.CurrentCultureIgnoreCase)) {
				if ((protocolValue & (uint)PhConnectionLicense.ConnectionCapability.ConnectionCapabilityTM) != (uint)PhConnectionLicense.ConnectionCapability.ConnectionCapabilityTM)
					return (int)ReturnValue.CAP_E_USE_NOT_LICENSED;
			}
			else
				return (int)ReturnValue.CAP_E_USE_NOT_LICENSED;

			// The caller's ID is formatted as a decimal string, so 42 becomes "42", and this
			// string becomes the correlation ID for the reverse connection.
			string strCorrelationID = String.Format("{0}", i64ID);
			BagOfParams bop = default(BagOfParams);
			// Every name that passes the license checks has a table entry, so bop is filled; a
			// miss would leave RevConnApp null.
			mappingTable.TryGetValue(strApp, out bop);
			// The wait key joins the connection reference and reverse app, for example
			// "gw1|rev-cRC2", and Server matches the incoming connection to the waiter by this
			// key.
			string key = ci.Reference + "|" + bop.RevConnApp;

			System.Threading.EventWaitHandle reverseConnectionWaitingHandle =
				new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset);
			// Registration happens before StartReverseConnection, so a signal raised while the
			// start call is still running already finds the handle.
			Server.Instance.RegisterReverseConnectionWaiting(key, reverseConnectionWaitingHandle);
			try {

			GatewayConfig config = Settings.Instance.GatewayConfigs.ByKey(ci.Reference);
			HostGatewayAuthenticationProxy hostProxy = new HostGatewayAuthenticationProxy(config);
			Guid? safeguardID = null;
			string pin = "";
			if (config.SettingsContext.Length > 0) {
				SettingsContext sctx = SettingsContextManager.Instance.GetContext(config.SettingsContext);
				if (sctx != null) {
					// Guid.Parse throws if the context's WorkstationID is not in GUID form; with
					// no settings context, safeguardID stays null and the PIN stays empty.
					safeguardID = Guid.Parse(sctx.WorkstationID);
					pin = sctx.HostPIN;
				}
			}

			int iRC = 0;
			ServerMgr.Instance.StartReverseConnection(
				ci.Protocol,
				ci.Port,
				bop.RevConnApp,
				ci.Station,
				key,
				strCorrelationID,
				bop.ReadableStream,
				bop.WritableStream,
				bop.ProtocolVersion,
				hostProxy,
				ci.CertErrorWithAction,
				bop.AutoStart,
				bop.AutoStop,
				safeguardID,
				pin);

			// WaitOne counts in milliseconds, so the caller blocks for up to thirty seconds; the
			// handle auto-resets, so one signal releases this single waiter.
			if (reverseConnectionWaitingHandle.WaitOne(30000) == false)
				iRC = (int)ReturnValue.ConnectionTimeOut;
			return iRC;
			}
			finally {
				// Runs on success, timeout and exceptions alike, so the key never stays registered
				// with a closed handle.
				Server.Instance.UnregisterReverseConnectionWaiting(key, reverseConnectionWaitingHandle);
				reverseConnectionWaitingHandle.Close();
			}
		}

		/// <summary>
		/// Holds reverse-connect settings per app; omitted constructor arguments give protocol
		/// version 2 with AutoStart and AutoStop both true, as in the cFT entry, while cHD gets
		/// version 7 with both flags true.
		/// </summary>
		struct BagOfParams {
			public string RevConnApp;
			public Asf.MediumType ReadableStream, WritableStream;
			public ushort ProtocolVersion;
			public bool AutoStart, AutoStop;

			public BagOfParams(string app, Asf.MediumType readable, Asf.MediumType writable, ushort protocol = 2, bool autoStart = true, bool autoStop = true) {
				RevConnApp = app;
				ReadableStream = readable;
				WritableStream = writable;
				ProtocolVersion = protocol;
				AutoStart = autoStart;
				AutoStop = autoStop;
			}
		}
	}
}
