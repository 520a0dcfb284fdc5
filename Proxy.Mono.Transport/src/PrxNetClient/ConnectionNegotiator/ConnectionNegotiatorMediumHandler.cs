using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.Security;

namespace Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator
{
    /// <summary>
    /// Negotiates a connection's keys and credentials on MEDIUM_CONNECTION_NEGOTIATION (both
    /// directions) with the wire protocol's ICryptoV6, and then has the wire protocol encrypt the
    /// connection. The server (the end that checks) sends INITIAL_MESSAGE_V10 (its authentication
    /// methods) and INITIATE_SIMPLE_PASSWORD_V6 (its Diffie-Hellman values and suites); the client
    /// answers SIMPLE_PASSWORD_NEGOTIATION_V6 (its values, the credentials made from the password,
    /// the suite); the server answers SIMPLE_PASSWORD_ACCEPTED_V6, or SIMPLE_PASSWORD_REJECTED /
    /// SERVER_FAILURE with an HRESULT. Both ends take the password from their IAuthenticationProxy.
    /// </summary>
    public sealed class ConnectionNegotiatorMediumHandler : IAsfMediumHandlerIncoming, IAsfMediumHandlerOutgoing
    {
        /// <summary>The error a refused password is reported with.</summary>
        public const int E_ACCESSDENIED = unchecked((int)0x80070005);

        private readonly WireProtocolAsf wireProtocol;
        private readonly IAuthenticationProxy authProxy;
        private readonly bool isServer;
        private readonly RingBufferStream incoming = new RingBufferStream();
        private Stream outgoing;
        private int completed;

        /// <summary>
        /// Registers itself on the wire protocol for both directions and has it use encryption;
        /// the wire protocol's cryptography (SetCryptography) must be set before it connects.
        /// </summary>
        public ConnectionNegotiatorMediumHandler(WireProtocolAsf wireProtocol, IAuthenticationProxy authProxy, bool isServer)
        {
            this.wireProtocol = wireProtocol;
            this.authProxy = authProxy;
            this.isServer = isServer;

            var parser = new ConnectionNegotiatorDataParser(incoming);
            parser.InitiateSimplePasswordNegotiation_V6 += OnInitiateSimplePassword;
            parser.SimplePasswordNegotiation_V6 += OnSimplePasswordNegotiation;
            parser.SimplePasswordAccepted_V6 += (s, e) => Accepted();
            parser.ResponseCredentialAccepted_v9 += s => Accepted();
            parser.ResponseKeysAccepted_V6 += (s, id) => Accepted();
            parser.ResponseCredentialDenied_v9 += s => Denied(E_ACCESSDENIED);
            parser.ResponseSSPICredentialsDenied += s => Denied(E_ACCESSDENIED);
            parser.ResponseTokenDenied += s => Denied(E_ACCESSDENIED);
            parser.ResponseServerFailure += (s, e) => Complete(new NetSessionMgrDef.NetSessionMgrException(e.ErrorCode, e.Message));
            // Input that ended without an outcome fails the negotiation.
            parser.Processing.ContinueWith(t => Denied(WireProtocolAsf.E_CONNECTION_DROPPED));

            wireProtocol.RegisterIncomingMediumHandler(this);
            wireProtocol.RegisterOutgoingMediumHandler(this);
            wireProtocol.EnableOutgoingEncryption();
        }

        public MediumType IncomingMediumId => MediumType.MEDIUM_CONNECTION_NEGOTIATION;

        public MediumType OutgoingMediumId => MediumType.MEDIUM_CONNECTION_NEGOTIATION;

        public void InitIncoming(IAsfDataWriter asfOutgoingProcessor) { }

        public void OnStartIncoming() { }

        /// <summary>The parser still reads what came before the stop, then ends.</summary>
        public void OnStopIncoming() => incoming.CancelCurrentOperations();

        public Task ProcessData(byte[] buf, int offset, int count)
        {
            incoming.Write(buf, offset, count);
            return Task.CompletedTask;
        }

        public void ProcessMediumControlSetCompression(ASF_PAYLOAD_SET_COMPRESSION ascSetCompressionMsg) { }

        public void ProcessMediumControlFyiActualProtocol(ASF_MED_FYI_ACTUAL_PROTOCOL ascFyiActualProtocol) { }

        public void OnStartOutgoing(IAsfDataWriter asfOutgoingProcessor, int actualControlId)
        {
            outgoing = new AsfDataStream(asfOutgoingProcessor, OutgoingMediumId, actualControlId);
            asfOutgoingProcessor.SendMediumStart(OutgoingMediumId);
            if (!isServer)
                return;

            var initial = new AuthMsgInitialMessage_v10();
            initial.Fields[authMessageRecordField.CN_FIELD_AUTHMETHODS] = "SimplePassword";
            Send(initial);
            try {
                wireProtocol.Cryptography.InitializeServerSession(out dhInitiate_V6 initiate, out ushort[] suites);
                Send(new AuthMsgInitiateSimplePassword_V6(initiate, suites));
            }
            catch (Exception e) {
                Fail(AUTHMESSAGETYPE.eRESPONSE_SERVER_FAILURE, e.HResult, e.Message);
            }
        }

        public void OnRequestStopOutgoing() { }

        public Stream GetOutgoingStream() => outgoing;

        private string Password() => authProxy.IsSimpleSecurityMode() ? authProxy.GetSimplePassword() : authProxy.GetSharedSecret();

        private void Send(AuthMsg message)
        {
            byte[] bytes = message.ToBytes();
            outgoing.Write(bytes, 0, bytes.Length);
        }

        // Client: answers the server's values with its own and the credentials.
        private void OnInitiateSimplePassword(object sender, AuthMsgInitiateSimplePassword_V6 e)
        {
            try {
                byte[] suites = e.Protocols.SelectMany(BitConverter.GetBytes).ToArray();
                wireProtocol.Cryptography.InitializeClientSessionWithCredentials(e.Initiate, suites, Password(),
                    out dhRespond_V6 respond, out dhCredentials_V6 credentials, out ushort suite);
                Send(new AuthMsgSimplePasswordNegotiation_V6(respond, credentials, suite));
            }
            catch (Exception ex) {
                Complete(new NetSessionMgrDef.NetSessionMgrException(ex.HResult));
            }
        }

        // Server: checks the client's credentials against its own password.
        private void OnSimplePasswordNegotiation(object sender, AuthMsgSimplePasswordNegotiation_V6 e)
        {
            try {
                wireProtocol.Cryptography.FinalizeServerSession(e.Respond, e.Credentials, e.Protocol, Password(), out bool accepted);
                if (!accepted) {
                    Fail(AUTHMESSAGETYPE.eRESPONSE_SIMPLE_PASSWORD_REJECTED, E_ACCESSDENIED, "Credentials denied");
                    return;
                }
                Send(new AuthMsgSimplePasswordAccepted_V6());
                Complete(null);
            }
            catch (Exception ex) {
                Fail(AUTHMESSAGETYPE.eRESPONSE_SERVER_FAILURE, ex.HResult, ex.Message);
            }
        }

        private void Fail(AUTHMESSAGETYPE type, int errorCode, string message)
        {
            Send(new AuthMsgServerFailure(type, errorCode, message));
            Complete(new NetSessionMgrDef.NetSessionMgrException(errorCode));
        }

        private void Accepted()
        {
            try {
                wireProtocol.Cryptography.FinalizeClientSession(true);
                Complete(null);
            }
            catch (Exception ex) {
                Complete(new NetSessionMgrDef.NetSessionMgrException(ex.HResult));
            }
        }

        private void Denied(int errorCode)
        {
            Complete(new NetSessionMgrDef.NetSessionMgrException(errorCode));
        }

        private void Complete(Exception failure)
        {
            if (Interlocked.Exchange(ref completed, 1) == 0)
                wireProtocol.CompleteNegotiation(failure);
        }
    }
}
