using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.PrxNetClient
{
    // The other half of WireProtocolAsf: sending, reading, the checks of received messages and the
    // helpers the message handlers call.
    //
    // A session: once the transport is open each end sends its init sequence (the server end its
    // own, which ends with the client one) and then reads. An end answers a version check with ACP.
    // The handshake is complete once the peer's version matched and its ACP came and, when
    // encryption is on (EnableOutgoingEncryption, on both ends), once the connection negotiator
    // registered for MEDIUM_CONNECTION_NEGOTIATION (ConnectionNegotiatorMediumHandler) succeeded and
    // both directions are encrypted. Mediums: a MEDIUMSTART starts the registered incoming handler
    // (its data follows), MEDIUMSTOP stops it; a REQ_START starts the registered outgoing handler
    // at the peer's next MEDIUMSTART. An orderly Close sends FYI_ENDOFSESSION before closing; then
    // Disconnected carries 0 on both ends, while a connection that ends without it carries
    // E_CONNECTION_DROPPED.
    public sealed partial class WireProtocolAsf
    {
        /// <summary>HRESULT_FROM_WIN32(WSAECONNRESET): the connection ended without an end of session.</summary>
        public const int E_CONNECTION_DROPPED = unchecked((int)0x80072746);

        private const int AsfFeatureLevel = 0x0900;
        private const int asfProtocolVersion = 9;
        private const uint awsWsAppSinkAttached = 1;
        private const int NegotiationTimeoutMs = 30000;
        private static readonly uint EngineInstanceId = (uint)Environment.ProcessId;

        private readonly TaskCompletionSource<bool> negotiated = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private bool encryptedIncoming;
        private bool encryptedOutgoing;
        private bool peerEndedSession;
        private ASF_MED_FYI_ACTUAL_PROTOCOL? pendingActualProtocol;
        private PeerConnection transportConnection;

        private enum Log
        {
            INF_OP,
            WARN_REPORT,
            ERR
        }

        private InstanceLogger AsfLog => this.instanceLogger ?? (this.instanceLogger = new InstanceLogger(Proxy.Debug.Log, this));

        /// <summary>
        /// Sends one ASF message; its opcode and subcode come from its type (AsfCodec).
        /// </summary>
        public void SendAsf<T>(T message) where T : struct
        {
            this.asfDataWriter.Send(AsfCodec.Encode(message));
        }

        /// <summary>
        /// Replaces the user id (the network name) and workstation id this end told the peer, and
        /// tells the peer again.
        /// </summary>
        public void ReplaceFyiUserID(string networkName, Guid? workstationId)
        {
            this.userName = networkName;
            if (workstationId.HasValue)
                this.workstationId = workstationId.Value;

            this.SendAsf(new ASF_FYI_USER_ID_EX
            {
                WorkstationId = this.workstationId,
                ProcessId = this.processId,
                UserName = this.userName,
                ProgramName = this.programName,
                RemoteAddr = this.enduserClientAddr
            });
        }

        public Task OnDataMessage(byte[] dataMessage) => this.HandleDataStreamAsync(dataMessage);

        /// <summary>The peer asks for TLS: confirm and upgrade as the TLS client.</summary>
        public async Task OnSysReqTls()
        {
            this.needUpgradeToTLS = true;
            await this.asfDataWriter.SendSysFyiTLS();
            await this.UpgradeToTlsAsync();
        }

        /// <summary>The peer is ready for the TLS it announced: upgrade as the TLS client.</summary>
        public Task OnSysFyiTls() => this.UpgradeToTlsAsync();

        /// <summary>
        /// The connection negotiator's outcome. On success this end stops its negotiation medium
        /// and encrypts all it sends from then on; on failure it reports the error and closes.
        /// </summary>
        internal void CompleteNegotiation(Exception failure)
        {
            if (failure == null)
            {
                this.outgoingMediumInfo.Handler = null;
                this.asfDataWriter.SetCryptography(this.Cryptography);
                this.asfDataWriter.SendMediumStopThenEncrypt(MediumType.MEDIUM_CONNECTION_NEGOTIATION);
                this.encryptedOutgoing = true;
                this.negotiated.TrySetResult(true);
                this.CheckForHandshakeComplete();
                return;
            }
            // The failure is reported before the disconnect that waits for the outcome (OnTransportDisconnected).
            this.NotifyError(failure);
            this.negotiated.TrySetResult(false);
            this.Close();
        }

        private void InitDataReader()
        {
            this.dataReader = new AsfDataReader(this);
        }

        // The init sequence goes out before reading starts, so that what the peer answers finds
        // this end's mediums ready.
        private void StartAsfSession()
        {
            this.Init();

            if (this.IsServer)
                this.SendAsfInitServerSequence();
            else
                this.SendAsfInitClientSequence();

            _ = this.RunReaderAsync();
        }

        private async Task RunReaderAsync()
        {
            Exception failure = null;
            try
            {
                await this.dataReader.ReadLoopAsync(() => this.sslStream ?? this.transport?.GetStream() ?? throw new TransportClosedException(), this.transportCancellationToken.Token);
            }
            catch (Exception e)
            {
                failure = e;
            }

            bool transportEnded = failure == null || failure is IOException || failure is ObjectDisposedException
                || failure is OperationCanceledException || failure is TransportClosedException;
            if (!transportEnded && !this.IsClosing && !(failure is WarningSilentCloseException))
                this.NotifyError(failure);

            this.OnTransportDisconnected(this.IsClosing || this.peerEndedSession ? 0 : transportEnded ? E_CONNECTION_DROPPED : failure.HResult);
        }

        private static bool IsTCPProtocol(TransportProtocols protocol)
        {
            return protocol == TransportProtocols.TCP || protocol == TransportProtocols.SSL
                || protocol == TransportProtocols.WS || protocol == TransportProtocols.WSS;
        }

        private bool IsMediumSupported(MediumType mediumType)
        {
            return this.OutgoingMediumHandlers.ContainsKey(mediumType);
        }

        private void BeginIncomingStream(MediumType mediumType, int type)
        {
            if (!this.IncomingMediumHandlers.TryGetValue(mediumType, out IAsfMediumHandlerIncoming handler))
                return;

            IAsfMediumHandlerIncoming previous = this.incomingMediumInfo.Handler;
            if (previous != null && previous != handler)
                previous.OnStopIncoming();

            if (this.pendingActualProtocol.HasValue)
            {
                handler.ProcessMediumControlFyiActualProtocol(this.pendingActualProtocol.Value);
                this.pendingActualProtocol = null;
            }

            this.incomingMediumInfo.Handler = handler;
            handler.OnStartIncoming();
        }

        private void EnsureIncomingMediumClosed(MediumType mediumType)
        {
            IAsfMediumHandlerIncoming handler = this.incomingMediumInfo.Handler;
            if (handler != null && handler.IncomingMediumId == mediumType)
            {
                this.incomingMediumInfo.Handler = null;
                handler.OnStopIncoming();
            }

            // Every byte after the peer's stop of the negotiation is encrypted, once this end
            // knows the outcome of the negotiation.
            if (mediumType == MediumType.MEDIUM_CONNECTION_NEGOTIATION && this.peerRequestsEncryption && !this.encryptedIncoming
                && this.negotiated.Task.Wait(NegotiationTimeoutMs) && this.negotiated.Task.Result)
            {
                this.dataReader.SetCryptography(this.Cryptography);
                this.encryptedIncoming = true;
                this.CheckForHandshakeComplete();
            }
        }

        private void SendControlIdGuid()
        {
            this.asfDataWriter.SendMediumControlFyiControlIdGUID(this.outgoingMediumInfo.Handler?.OutgoingMediumId ?? MediumType.MEDIUM_NONE, this.activeIdGuid);
        }

        private void SendAppOptions(bool p_requested)
        {
            this.asfDataWriter.SendSysFyiAppOptions(new APPOPTION[0]);
        }

        private void NotifyReqApplication(string p_application)
        {
            this.ReqApplication?.Invoke(this, new WireProtocolReqApplicationEventArgs(p_application));
        }

        private void NotifyPeerAppSinkAttached()
        {
            this.PeerAppSinkAttached?.Invoke(this, new WireProtocolPeerAppSinkAttachedEventArgs(this.peerProgramName));
        }

        private void NotifyRequestPauseTime(ASF_REQ_PAUSETIME p_info)
        {
            this.RequestPauseTime?.Invoke(this, new WireProtocolPauseTime(p_info.Flags, p_info.TextAttributes, p_info.WhitespaceAttributes, p_info.PauseID, p_info.Message));
        }

        private void NotifyRequestResumeTime(long p_pauseId)
        {
            this.RequestResumeTime?.Invoke(this, new WireProtocolResumeTime(p_pauseId));
        }

        #region Checks of received messages

        private Log Trace(object info, [CallerMemberName] string caller = null)
        {
            this.AsfLog.WriteDebug("{0}: {1}", caller, info);
            return Log.INF_OP;
        }

        private Log OnSysFyiVersion_Log(ASF_FYI_VERSION info)
        {
            this.ProtocolStateValidASF = info.AsfMajor == (AsfFeatureLevel >> 8);
            if (this.ProtocolStateValidASF)
                return this.Trace(info);

            this.NotifyError(new PrxNetClientException("Unsupported ASF version " + info.AsfMajor + "." + info.AsfMinor, false));
            this.Close();
            return Log.ERR;
        }

        private Log OnMediumStart_Log(ASF_MEDIUM_START info) => this.IncomingMediumHandlers.ContainsKey(info.MediumType) ? this.Trace(info) : Log.WARN_REPORT;

        private Log OnSysReqAppOptions_Log(ASF_SYS_REQ_APPOPTIONS info) => this.Trace(info);
        private Log OnSysFyiAppOptions_Log(ASF_FYI_APPOPTIONS info) => this.Trace(info);
        private Log OnMediumControlFyiActualProtocol_Log(ASF_MED_FYI_ACTUAL_PROTOCOL info) => this.Trace(info);
        private Log OnMediumControlRestrictRights_Log(ASF_MED_RESTRICT_RIGHTS info) => this.Trace(info);
        private Log OnSysFyiConnectProgress_Log(ASF_FYI_CONNECTPROGRESS info) => this.Trace(info);
        private Log OnMediumControlReqStop_Log(ASF_MEDIUM_REQ_STOP info) => this.Trace(info);
        private Log OnMediumStop_Log(ASF_MEDIUM_STOP info) => this.Trace(info);
        private Log OnSysFyiUserIdEx_Log(ASF_FYI_USER_ID_EX info) => this.Trace(info);
        private Log OnSysFyiUserId_Log(ASF_FYI_USER_ID info) => this.Trace(info);
        private Log OnSysFyiErrorCode_Log(ASF_FYI_ERRORCODE info) => this.Trace(info);
        private Log OnSysReqVersionCheck_Log(ASF_REQ_VERSION_CHECK_WITH_STORAGE info) => this.Trace(info);
        private Log OnSysFyiAcp_Log(ASF_FYI_ACP info) => this.Trace(info);
        private Log OnSysFyiAppSinkAttached_Log(ASF_FYI_APPSINKATTACHED info) => this.Trace(info);
        private Log OnSysReqEncryption_Log(ASF_SET_OR_REQ_ENCRYPTION info) => this.Trace(info);
        private Log OnSysSetEncryption_Log(ASF_SET_OR_REQ_ENCRYPTION info) => this.Trace(info);
        private Log OnSysReqApplication_Log(ASF_REQ_APPLICATION info) => this.Trace(info);
        private Log OnSysFyiKeepAlive_Log() => this.Trace(null);
        private Log OnSysFyiActiveIdI64_Log(ASF_FYI_ACTIVEID_I64 info) => this.Trace(info);
        private Log OnSysFyiActiveIdGuid_Log(ASF_FYI_ACTIVEID_GUID info) => this.Trace(info);
        private Log OnSysFyiTrialInformation_Log(ASF_FYI_TRIALINFORMATION info) => this.Trace(info);
        private Log OnMediumControlSetCompression_Log(ASF_PAYLOAD_SET_COMPRESSION info) => this.Trace(info);
        private Log OnMediumControlReqStart_Log(ASF_MEDIUM_REQ_START info) => this.Trace(info);
        private Log OnMediumControlFyiControlIdI64_Log(ASF_MED_FYI_CONTROLID_I64 info) => this.Trace(info);
        private Log OnMediumControlFyiControlIdGuid_Log(ASF_MED_FYI_CONTROLID_GUID info) => this.Trace(info);
        private Log OnAsfTick_Log(ASF_TICK info) => this.Trace(info);
        private Log OnAsfTime_Log(ASF_TIME info) => this.Trace(info);
        private Log OnSysFyiEndOfSession_Log() => this.Trace(null);
        private Log OnSysFyiNonFatalError_Log(ASF_FYI_NONFATALERROR info) => this.Trace(info);
        private Log OnSysReqPauseTime_Log(ASF_REQ_PAUSETIME info) => this.Trace(info);
        private Log OnSysReqResumeTime_Log(ASF_REQ_RESUMETIME info) => this.Trace(info);
        private Log OnSysFyiSessionLength_Log(ASF_FYI_SESSIONLENGTH info) => this.Trace(info);
        private Log OnSysFyiVersionDetail_Log(ASF_FYI_VERSIONDETAIL info) => this.Trace(info);
        private Log OnMediumControlFyiShowMessage_Log(ASF_MED_FYI_SHOWMESSAGE info) => this.Trace(info);
        private Log OnMediumRequestAutocheckpoint_Log(ASF_MED_REQ_AUTOCHECKPOINT info) => this.Trace(info);
        private Log OnMediumRequestScreenparameters_Log(ASF_MED_REQ_SCREENPARAMETERS info) => this.Trace(info);
        private Log OnMediumRequestCommand_Log(ASF_MED_REQ_COMMAND info) => this.Trace(info);
        private Log OnSysFyiViewerEnteredJointI64_Log(ASF_FYI_VIEWER_ENTERED_JOINT_I64 info) => this.Trace(info);
        private Log OnSysFyiViewerLeftJointI64_Log(ASF_FYI_VIEWER_ENTERED_JOINT_I64 info) => this.Trace(info);
        private Log OnSysFyiViewerEnteredJointGuid_Log(ASF_FYI_VIEWER_ENTERED_JOINT_GUID info) => this.Trace(info);
        private Log OnSysFyiViewerLeftJointGuid_Log(ASF_FYI_VIEWER_ENTERED_JOINT_GUID info) => this.Trace(info);
        private Log OnSysFyiApplications_Log(ASF_FYI_APPLICATIONS info) => this.Trace(info);
        private Log OnMediumChange_Log(ASF_MEDIUM_CHANGE info) => this.Trace(info);
        private Log OnMediumControlFyiMetadata_Log(ASF_MED_FYI_METADATA info) => this.Trace(info);
        private Log OnMediumControlFyiActualScreenParameters_Log(ASF_MED_FYI_ACTUALSCREENPARAMETERS info) => this.Trace(info);
        private Log OnMediumControlFyiScreenResolution_Log(ASF_MED_FYI_SCREENRESOLUTION info) => this.Trace(info);
        private Log OnMediumControlFyiScreenComplete_Log(ASF_MED_FYI_SCREENCOMPLETE info) => this.Trace(info);

        #endregion
    }

    /// <summary>The set of interoperability ids (FYI_VERSIONDETAIL), each once, in order.</summary>
    internal sealed class FunctionalityList : SortedSet<ushort>
    {
        public void AddRange(IEnumerable<ushort> ids)
        {
            if (ids != null)
                this.UnionWith(ids);
        }

        public IReadOnlyCollection<ushort> GetReadOnly() => this;
    }

    /// <summary>Ends the connection without reporting it as an error.</summary>
    public sealed class WarningSilentCloseException : PrxNetClientException
    {
        public WarningSilentCloseException(string msg) : base(msg, false)
        {
        }
    }
}
