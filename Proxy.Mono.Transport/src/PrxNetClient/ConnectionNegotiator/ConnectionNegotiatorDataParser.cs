/*
 * Reads authentication negotiation messages from a stream on a background task that the
 * constructor starts, and turns each message into a .NET event. Each frame is a 4-byte type
 * prefix, then a 4-byte size that counts itself plus the payload, then size-4 payload bytes. The
 * loop wraps the payload in a CNMessage and calls a private On* helper, which raises one event
 * with a typed argument, a session id or no payload. Processing begins at once, so handlers must
 * be attached right after construction or early messages go unseen. A short read or any exception,
 * including one thrown by a handler, ends the loop and completes Processing.
 */
using Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator;
using Proxy.Mono.Utility.PrxLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator
{
    public sealed class ConnectionNegotiatorDataParser {
        /// <summary>
        /// Every event below uses explicit add and remove accessors that rebuild a private delegate
        /// field with Delegate.Combine or Delegate.Remove. The matching On* helper reads that field
        /// when it raises the event.
        /// </summary>
        public event ResponseInitialMessage_EventHandler                    ResponseInitialMessage {
            [MethodImpl(MethodImplOptions.NoInlining)]      add       { responseInitialMessage = (ResponseInitialMessage_EventHandler)     Delegate.Combine(responseInitialMessage, value); }
            [MethodImpl(MethodImplOptions.NoInlining)]      remove    { responseInitialMessage = (ResponseInitialMessage_EventHandler)     Delegate.Remove (responseInitialMessage, value); }
        }
        private ResponseInitialMessage_EventHandler                         responseInitialMessage;
        public delegate void ResponseInitialMessage_EventHandler          (object sender, AuthMsgInitialMessage          e);

        public event ResponseInitialMessage_v9_EventHandler                 ResponseInitialMessage_v9 {
            [MethodImpl(MethodImplOptions.NoInlining)]      add       { responseInitialMessageV9 = (ResponseInitialMessage_v9_EventHandler)  Delegate.Combine(responseInitialMessageV9, value); }
            [MethodImpl(MethodImplOptions.NoInlining)]      remove    { responseInitialMessageV9 = (ResponseInitialMessage_v9_EventHandler)  Delegate.Remove (responseInitialMessageV9, value); }
        }
        private ResponseInitialMessage_v9_EventHandler                      responseInitialMessageV9;
        public delegate void ResponseInitialMessage_v9_EventHandler       (object sender, AuthMsgInitialMessage_v9       e);

        public event ResponseInitialMessage_v10_EventHandler                ResponseInitialMessage_v10 {
            [MethodImpl(MethodImplOptions.NoInlining)]      add       { responseInitialMessageV10 = (ResponseInitialMessage_v10_EventHandler) Delegate.Combine(responseInitialMessageV10, value); }
            [MethodImpl(MethodImplOptions.NoInlining)]      remove    { responseInitialMessageV10 = (ResponseInitialMessage_v10_EventHandler) Delegate.Remove (responseInitialMessageV10, value); }
        }
        private ResponseInitialMessage_v10_EventHandler                     responseInitialMessageV10;
        public delegate void ResponseInitialMessage_v10_EventHandler      (object sender, AuthMsgInitialMessage_v10      e);

        public event ResponseSSPICredentialChallenge_EventHandler           ResponseSSPICredentialChallenge {
            [MethodImpl(MethodImplOptions.NoInlining)]      add       { responseSSPICredentialChallenge = (ResponseSSPICredentialChallenge_EventHandler)                  Delegate.Combine(responseSSPICredentialChallenge, value); }
            [MethodImpl(MethodImplOptions.NoInlining)]      remove    { responseSSPICredentialChallenge = (ResponseSSPICredentialChallenge_EventHandler)                  Delegate.Remove (responseSSPICredentialChallenge, value); }
        }
        private ResponseSSPICredentialChallenge_EventHandler                responseSSPICredentialChallenge;
        public delegate void ResponseSSPICredentialChallenge_EventHandler (object sender, AuthResponseSSPICredentialChallenge             e);

        public event ResponseSSPICredentialAccepted_V6_EventHandler         ResponseSSPICredentialAccepted_V6 {
            [MethodImpl(MethodImplOptions.NoInlining)]      add       { responseSSPICredentialAcceptedV6 = (ResponseSSPICredentialAccepted_V6_EventHandler)                Delegate.Combine(responseSSPICredentialAcceptedV6, value); }
            [MethodImpl(MethodImplOptions.NoInlining)]      remove    { responseSSPICredentialAcceptedV6 = (ResponseSSPICredentialAccepted_V6_EventHandler)                Delegate.Remove (responseSSPICredentialAcceptedV6, value); }
        }
        private ResponseSSPICredentialAccepted_V6_EventHandler              responseSSPICredentialAcceptedV6;
        public delegate void ResponseSSPICredentialAccepted_V6_EventHandler (object sender, AuthResponseSSPICredentialAccepted_V6              e);

        public event ResponseTokenAccepted_EventHandler                     ResponseTokenAccepted {
            [MethodImpl(MethodImplOptions.NoInlining)]      add       { responseTokenAccepted = (ResponseTokenAccepted_EventHandler)                            Delegate.Combine(responseTokenAccepted, value); }
            [MethodImpl(MethodImplOptions.NoInlining)]      remove    { responseTokenAccepted = (ResponseTokenAccepted_EventHandler)                            Delegate.Remove (responseTokenAccepted, value); }
        }
        private ResponseTokenAccepted_EventHandler                          responseTokenAccepted;
        /// <summary>
        /// Carries only the sender. The payload of token-accepted and TLS-certificate-accepted
        /// messages is logged but not passed to handlers.
        /// </summary>
        public delegate void ResponseTokenAccepted_EventHandler           (object sender                                                              );

        /// <summary>
        /// NoPayloadEventHandler is shared by this event and the three that follow. The parser
        /// reads and logs the payload of their messages but passes handlers only the sender.
        /// </summary>
        public event NoPayloadEventHandler                                  ResponseCredentialAccepted_v9 {
            [MethodImpl(MethodImplOptions.NoInlining)]      add       { responseCredentialAcceptedV9 = (NoPayloadEventHandler )                                        Delegate.Combine(responseCredentialAcceptedV9, value); }
            [MethodImpl(MethodImplOptions.NoInlining)]      remove    { responseCredentialAcceptedV9 = (NoPayloadEventHandler )                                        Delegate.Remove (responseCredentialAcceptedV9, value); }
        }
        private NoPayloadEventHandler                                       responseCredentialAcceptedV9;
        public event NoPayloadEventHandler                                  ResponseCredentialDenied_v9 {
            [MethodImpl(MethodImplOptions.NoInlining)]      add       { responseCredentialDeniedV9 = (NoPayloadEventHandler )                                        Delegate.Combine(responseCredentialDeniedV9, value); }
            [MethodImpl(MethodImplOptions.NoInlining)]      remove    { responseCredentialDeniedV9 = (NoPayloadEventHandler )                                        Delegate.Remove (responseCredentialDeniedV9, value); }
        }
        private NoPayloadEventHandler                                       responseCredentialDeniedV9;
        public event NoPayloadEventHandler                                  ResponseSSPICredentialsDenied {
            [MethodImpl(MethodImplOptions.NoInlining)]      add       { responseSSPICredentialsDenied = (NoPayloadEventHandler )                                        Delegate.Combine(responseSSPICredentialsDenied, value); }
            [MethodImpl(MethodImplOptions.NoInlining)]      remove    { responseSSPICredentialsDenied = (NoPayloadEventHandler )                                        Delegate.Remove (responseSSPICredentialsDenied, value); }
        }
        private NoPayloadEventHandler                                       responseSSPICredentialsDenied;
        public event NoPayloadEventHandler                                  ResponseTokenDenied {
            [MethodImpl(MethodImplOptions.NoInlining)]      add       { responseTokenDenied = (NoPayloadEventHandler )                                        Delegate.Combine(responseTokenDenied, value); }
            [MethodImpl(MethodImplOptions.NoInlining)]      remove    { responseTokenDenied = (NoPayloadEventHandler )                                        Delegate.Remove (responseTokenDenied, value); }
        }
        private NoPayloadEventHandler                                       responseTokenDenied;
        public delegate void NoPayloadEventHandler                        (object sender                                                              );

        /// <summary>
        /// Raised for both eRESPONSE_KEYS_ACCEPTED_V6 and eRESPONSE_KEYS_ACCEPTED. The argument is
        /// the first four payload bytes after MsgUtilities.NetToHost, not a message object.
        /// </summary>
        public event SessionIDEventHandler                                  ResponseKeysAccepted_V6 {
            [MethodImpl(MethodImplOptions.NoInlining)]      add       { responseKeysAcceptedV6 = (SessionIDEventHandler)                                         Delegate.Combine(responseKeysAcceptedV6, value); }
            [MethodImpl(MethodImplOptions.NoInlining)]      remove    { responseKeysAcceptedV6 = (SessionIDEventHandler)                                         Delegate.Remove (responseKeysAcceptedV6, value); }
        }
        private SessionIDEventHandler                                       responseKeysAcceptedV6;
        public delegate void SessionIDEventHandler                        (object sender, uint                                sessionId);

        /// <summary>
        /// Also raised for eRESPONSE_SIMPLE_PASSWORD_REJECTED. In that case the wrapped CNMessage
        /// carries the rejected type, not the server-failure type.
        /// </summary>
        public event ResponseServerFailure_EventHandler                     ResponseServerFailure {
            [MethodImpl(MethodImplOptions.NoInlining)]      add       { responseServerFailure = (ResponseServerFailure_EventHandler)                            Delegate.Combine(responseServerFailure, value); }
            [MethodImpl(MethodImplOptions.NoInlining)]      remove    { responseServerFailure = (ResponseServerFailure_EventHandler)                            Delegate.Remove (responseServerFailure, value); }
        }
        private ResponseServerFailure_EventHandler                          responseServerFailure;
        public delegate void ResponseServerFailure_EventHandler           (object sender, AuthMsgServerFailure           e);

        public event SimplePasswordNegotiationV6_EventHandler               SimplePasswordNegotiation_V6 {
            [MethodImpl(MethodImplOptions.NoInlining)]      add       { simplePasswordNegotiationV6 = (SimplePasswordNegotiationV6_EventHandler)                      Delegate.Combine(simplePasswordNegotiationV6, value); }
            [MethodImpl(MethodImplOptions.NoInlining)]      remove    { simplePasswordNegotiationV6 = (SimplePasswordNegotiationV6_EventHandler)                      Delegate.Remove (simplePasswordNegotiationV6, value); }
        }
        private SimplePasswordNegotiationV6_EventHandler                    simplePasswordNegotiationV6;
        public delegate void SimplePasswordNegotiationV6_EventHandler     (object sender, AuthMsgSimplePasswordNegotiation_V6            e);

        public event InitiateSimplePasswordNegotiation_V6_EventHandler      InitiateSimplePasswordNegotiation_V6 {
            [MethodImpl(MethodImplOptions.NoInlining)]      add       { initiateSimplePasswordNegotiationV6 = (InitiateSimplePasswordNegotiation_V6_EventHandler)             Delegate.Combine(initiateSimplePasswordNegotiationV6, value); }
            [MethodImpl(MethodImplOptions.NoInlining)]      remove    { initiateSimplePasswordNegotiationV6 = (InitiateSimplePasswordNegotiation_V6_EventHandler)             Delegate.Remove (initiateSimplePasswordNegotiationV6, value); }
        }
        private InitiateSimplePasswordNegotiation_V6_EventHandler           initiateSimplePasswordNegotiationV6;
        public delegate void InitiateSimplePasswordNegotiation_V6_EventHandler (object sender, AuthMsgInitiateSimplePassword_V6           e);

        public event SimplePasswordAccepted_V6_EventHandler                 SimplePasswordAccepted_V6 {
            [MethodImpl(MethodImplOptions.NoInlining)]      add       { simplePasswordAcceptedV6 = (SimplePasswordAccepted_V6_EventHandler)                        Delegate.Combine(simplePasswordAcceptedV6, value); }
            [MethodImpl(MethodImplOptions.NoInlining)]      remove    { simplePasswordAcceptedV6 = (SimplePasswordAccepted_V6_EventHandler)                        Delegate.Remove (simplePasswordAcceptedV6, value); }
        }
        private SimplePasswordAccepted_V6_EventHandler                      simplePasswordAcceptedV6;
        public delegate void SimplePasswordAccepted_V6_EventHandler       (object sender, AuthMsgSimplePasswordAccepted_V6               e);

        public event RequestTlsCertificateCompletion_EventHandler           RequestTlsCertificateCompletion {
            [MethodImpl(MethodImplOptions.NoInlining)]      add       { requestTlsCertificateCompletion = (RequestTlsCertificateCompletion_EventHandler)                  Delegate.Combine(requestTlsCertificateCompletion, value); }
            [MethodImpl(MethodImplOptions.NoInlining)]      remove    { requestTlsCertificateCompletion = (RequestTlsCertificateCompletion_EventHandler)                  Delegate.Remove (requestTlsCertificateCompletion, value); }
        }
        private RequestTlsCertificateCompletion_EventHandler                requestTlsCertificateCompletion;
        public delegate void RequestTlsCertificateCompletion_EventHandler (object sender, AuthMsgCertificateCompletion                    e);


        /// <summary>
        /// The stream is assigned before Task.Run because the loop reads it through Reader as soon
        /// as the task is scheduled. Events subscribed after this returns miss any message already
        /// dispatched, since raising an event with no handler does nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConnectionNegotiatorDataParser(Stream stream) {
            this.stream = stream;

            // The lambda returns 0 only to give Task.Run a result type. The bool that
            // DataProcessing returns is discarded, and Processing exposes only completion.
            Processing = Task.Run(async () => {
                await DataProcessing();
                return 0;
            });
        }

        /// <summary>Ends once the stream ended and what came before its end was read.</summary>
        public Task Processing { get; }

        /// <summary>
        /// Runs one message per iteration: it reads the prefix, validates it, reads the size and
        /// payload, then dispatches. isLoop is never cleared, so the method leaves the loop only
        /// through a return or an exception. It returns false when a read comes back short. It
        /// returns true only after an exception was caught and logged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task<bool> DataProcessing() {
            try {
                bool isLoop = true;
                while (isLoop) {
                    // A result shorter than four bytes is treated as the end of the data and stops
                    // processing.
                    byte[] inMsgType = await Reader(4);
                    if (inMsgType.Length < 4) return false;

                    // The four bytes are read in machine order by BitConverter and then passed
                    // through MsgUtilities.NetToHost before the cast to the enum.
                    AUTHMESSAGETYPE authMessageType = (AUTHMESSAGETYPE)MsgUtilities.NetToHost(BitConverter.ToUInt32(inMsgType, 0));
                    // Only the 4-byte prefix has been consumed at this point. After skipping, the
                    // next four bytes are read as a new prefix, so any size and payload that
                    // belonged to the unknown message are parsed as prefixes.
                    if (!Enum.IsDefined(authMessageType)) {
                        Log.PrintErrorFormat("DataProcessing() - Not recognized authentication message prefix, inMsgType='{0}'", authMessageType);
                        continue;
                    }

                    switch (authMessageType) {
                        case AUTHMESSAGETYPE.eRESPONSE_INITIAL_MESSAGE: {
                            // Every case repeats the same framing. The size field counts its own
                            // four bytes, so a size of 20 gives a 16-byte payload.
                            byte[] inV5MsgSize = await Reader(4);
                            if (inV5MsgSize.Length < 4) return false;

                            int size = (int)MsgUtilities.NetToHost(BitConverter.ToInt32(inV5MsgSize, 0));
                            Log.PrintMessageFormat("DataProcessing() - msgSize={0}", size);
                            // Accepted sizes run from 4 to 819200. A size of 4 yields an empty
                            // payload that is still dispatched. Out-of-range sizes skip the
                            // payload read, so parsing resumes at the byte right after the size
                            // field.
                            if (size < 4 || size > 8192 * 100) continue;

                            // Reads exactly size-4 bytes. Any shorter result ends processing with
                            // false.
                            byte[] blMsg = await Reader(size-4);
                            if (blMsg.Length < size-4)
                                return false;

                            // The CNMessage length excludes the size field, matching the payload
                            // actually read.
                            CNMessage message = new CNMessage(size - 4, authMessageType, blMsg, null);
                            Log.PrintMessage("DataProcessing() - ResponseInitialMessage() invoking");
                            OnResponseInitialMessage(message);
                        } break;
                        // Same framing as the case above; only the event raised differs.
                        case AUTHMESSAGETYPE.eRESPONSE_INITIAL_MESSAGE_V9: {
                            byte[] inV5MsgSize = await Reader(4);
                            if (inV5MsgSize.Length < 4) return false;

                            int size = (int)MsgUtilities.NetToHost(BitConverter.ToInt32(inV5MsgSize, 0));
                            Log.PrintMessageFormat("DataProcessing() - msgSize={0}", size);
                            if (size < 4 || size > 8192 * 100) continue;

                            byte[] blMsg = await Reader(size - 4);
                            if (blMsg.Length < size - 4)
                                return false;

                            CNMessage message = new CNMessage(size - 4, authMessageType, blMsg, null);
                            Log.PrintMessage("DataProcessing() - ResponseInitialMessage_v9() invoking");
                            OnResponseInitialMessage_v9(message);
                        } break;
                        // Unlike the two cases before it, this case logs the failed size read
                        // before stopping.
                        case AUTHMESSAGETYPE.eRESPONSE_INITIAL_MESSAGE_V10: {
                            byte[] inV5MsgSize = await Reader(4);
                            if (inV5MsgSize.Length < 4) {
                                Log.PrintError("DataProcessing() - Reading of inV5MsgSize is failed");
                                return false;
                            }

                            int size = (int)MsgUtilities.NetToHost(BitConverter.ToInt32(inV5MsgSize, 0));
                            Log.PrintMessageFormat("DataProcessing() - msgSize={0}", size);
                            if (size < 4 || size > 8192 * 100) continue;

                            byte[] blMsg = await Reader(size - 4);
                            if (blMsg.Length < size - 4)
                                return false;

                            CNMessage message = new CNMessage(size - 4, authMessageType, blMsg, null);
                            Log.PrintMessage("DataProcessing() - ResponseInitialMessage_v10() invoking");
                            OnResponseInitialMessage_v10(message);
                        } break;
                        // These three types share one framing path and then branch.
                        // eRESPONSE_JOIN_SESSION_ACCEPTED_V6 raises ResponseCredentialAccepted_v9,
                        // a no-payload event.
                        case AUTHMESSAGETYPE.eRESPONSE_JOIN_SESSION_ACCEPTED_V6: case AUTHMESSAGETYPE.eRESPONSE_SSPI_CREDENTIAL_CHALLENGE: case AUTHMESSAGETYPE.eRESPONSE_KEYS_ACCEPTED_V6: {
                            byte[] inV5MsgSize = await Reader(4);
                            if (inV5MsgSize.Length < 4) {
                                Log.PrintError("DataProcessing() - Reading of inV5MsgSize is failed");
                                return false;
                            }

                            int size = (int)MsgUtilities.NetToHost(BitConverter.ToInt32(inV5MsgSize, 0));
                            Log.PrintMessageFormat("DataProcessing() - msgSize={0}", size);
                            if (size < 4 || size > 8192 * 100) continue;

                            byte[] blMsg = await Reader(size - 4);
                            if (blMsg.Length < size - 4)
                                return false;
                            // The payload is logged as UTF-8 text whatever its content; bytes that
                            // are not valid UTF-8 are replaced in the logged string.
                            Log.PrintMessageFormat("DataProcessing() - datagram: {0}", System.Text.Encoding.UTF8.GetString(blMsg));

                            if (authMessageType == AUTHMESSAGETYPE.eRESPONSE_JOIN_SESSION_ACCEPTED_V6) {
                                Log.PrintMessage("DataProcessing() - ResponseCredentialAccepted_v9() invoking");
                                OnResponseCredentialAccepted_v9(new CNMessage(size - 4, authMessageType, blMsg, null));
                            } else 
                            if (authMessageType == AUTHMESSAGETYPE.eRESPONSE_SSPI_CREDENTIAL_CHALLENGE) {
                                Log.PrintMessageFormat("DataProcessing() - OnResponseSSPICredentialChallenge() invoking: message is: {0}", System.Text.Encoding.UTF8.GetString(blMsg));
                                OnResponseSSPICredentialChallenge(new CNMessage(size - 4, authMessageType, blMsg, null));
                            } else 
                            if (authMessageType == AUTHMESSAGETYPE.eRESPONSE_KEYS_ACCEPTED_V6) {
                                // This value is logged as read in machine order. The event
                                // argument is computed separately in OnResponseKeysAccepted_V6,
                                // which applies NetToHost. A payload shorter than four bytes makes
                                // BitConverter throw, which ends the loop through the catch below.
                                uint sessionId = (BitConverter.ToUInt32(blMsg, 0));
                                Log.PrintMessageFormat("DataProcessing() - ResponseKeysAccepted_V6() invoking: SessionId={0:X4}", sessionId);
                                OnResponseKeysAccepted_V6(new CNMessage(size - 4, authMessageType, blMsg, null));
                            } else { continue; }
                        } break;
                        // Both types arrive with a payload. SSPI-denied raises a no-payload event,
                        // so its payload reaches only the log.
                        case AUTHMESSAGETYPE.eRESPONSE_SSPI_CREDENTIAL_DENIED: case AUTHMESSAGETYPE.eRESPONSE_SSPI_CREDENTIAL_ACCEPTED_V6: {
                            byte[] inV5MsgSize = await Reader(4);
                            if (inV5MsgSize.Length < 4) return false;

                            int size = (int)MsgUtilities.NetToHost(BitConverter.ToInt32(inV5MsgSize, 0));
                            Log.PrintMessageFormat("DataProcessing() - msgSize={0}", size);
                            if (size < 4 || size > 8192 * 100) continue;

                            byte[] blMsg = await Reader(size - 4);
                            if (blMsg.Length < size - 4) 
                                return false;
                            Log.PrintMessageFormat("DataProcessing() - datagram: {0}", System.Text.Encoding.UTF8.GetString(blMsg));

                            // Handlers run synchronously on the processing task. The next message
                            // is not read until every handler has returned.
                            if (authMessageType == AUTHMESSAGETYPE.eRESPONSE_SSPI_CREDENTIAL_DENIED) {
                                Log.PrintMessage("DataProcessing() - OnResponseSSPICredentialsDenied() invoking");
                                OnResponseSSPICredentialsDenied(new CNMessage(size - 4, authMessageType, blMsg, null ));
                            } else 
                            if (authMessageType == AUTHMESSAGETYPE.eRESPONSE_SSPI_CREDENTIAL_ACCEPTED_V6) {
                                Log.PrintMessageFormat("DataProcessing() - OnResponseSSPICredentialAccepted_V6() invoking. Message is: {0}", System.Text.Encoding.UTF8.GetString(blMsg));
                                OnResponseSSPICredentialAccepted_V6(new CNMessage(size - 4, authMessageType, blMsg, null));
                            } else { continue; }
                        } break;
                        // The if inside this case repeats the case label, so this case always
                        // raises InitiateSimplePasswordNegotiation_V6.
                        case AUTHMESSAGETYPE.eRESPONSE_INITIATE_SIMPLE_PASSWORD_V6: {
                            byte[] inV5MsgSize = await Reader(4);
                            if (inV5MsgSize.Length < 4) return false;

                            int size = (int)MsgUtilities.NetToHost(BitConverter.ToInt32(inV5MsgSize, 0));
                            Log.PrintMessageFormat("DataProcessing() - msgSize={0}", size);
                            if (size < 4 || size > 8192 * 100) continue;

                            byte[] blMsg = await Reader(size - 4);
                            if (blMsg.Length < size - 4)
                                return false;
                            Log.PrintMessageFormat("DataProcessing() - datagram: {0}", System.Text.Encoding.UTF8.GetString(blMsg));

                            if (authMessageType == AUTHMESSAGETYPE.eRESPONSE_INITIATE_SIMPLE_PASSWORD_V6) {
                                Log.PrintMessageFormat("DataProcessing() - OnInitiateSimplePasswordNegotiation_V6() invoking. Message is: {0}", System.Text.Encoding.UTF8.GetString(blMsg));
                                OnInitiateSimplePasswordNegotiation_V6(new CNMessage(size - 4, authMessageType, blMsg, null));
                            } else { continue; }
                        } break;
                        // eRESPONSE_SSPI_CREDENTIAL_ACCEPTED is routed to the same event as its
                        // _V6 counterpart. eREQUEST_SIMPLE_PASSWORD_NEGOTIATION_V6 raises
                        // SimplePasswordNegotiation_V6.
                        case AUTHMESSAGETYPE.eRESPONSE_SSPI_CREDENTIAL_ACCEPTED: case AUTHMESSAGETYPE.eREQUEST_SIMPLE_PASSWORD_NEGOTIATION_V6: {
                            byte[] inV5MsgSize = await Reader(4);
                            if (inV5MsgSize.Length < 4) return false;

                            int size = (int)MsgUtilities.NetToHost(BitConverter.ToInt32(inV5MsgSize, 0));
                            Log.PrintMessageFormat("DataProcessing() - msgSize={0}", size);
                            if (size < 4 || size > 8192 * 100) continue;

                            byte[] blMsg = await Reader(size - 4);
                            if (blMsg.Length < size - 4)
                                return false;

                            if (authMessageType == AUTHMESSAGETYPE.eRESPONSE_SSPI_CREDENTIAL_ACCEPTED) {
                                Log.PrintMessageFormat("DataProcessing() - ResponseSSPICredentialAccepted_V6() invoking. Message is: {0}", System.Text.Encoding.UTF8.GetString(blMsg));
                                OnResponseSSPICredentialAccepted_V6(new CNMessage(size - 4, authMessageType, blMsg, null));
                            } else 
                            if (authMessageType == AUTHMESSAGETYPE.eREQUEST_SIMPLE_PASSWORD_NEGOTIATION_V6) {
                                Log.PrintMessage("DataProcessing() - ResponseCredentialAccepted_v9() invoking");
                                OnSimplePasswordNegotiation_V6(new CNMessage(size - 4, authMessageType, blMsg, null));
                            } else { continue; }
                        } break;
                        // eRESPONSE_KEYS_ACCEPTED shares the session-id event with
                        // eRESPONSE_KEYS_ACCEPTED_V6, so handlers cannot tell the two apart.
                        case AUTHMESSAGETYPE.eRESPONSE_SIMPLE_PASSWORD_ACCEPTED_V6: case AUTHMESSAGETYPE.eRESPONSE_KEYS_ACCEPTED: {
                            byte[] inV5MsgSize = await Reader(4);
                            if (inV5MsgSize.Length < 4) return false;

                            int size = (int)MsgUtilities.NetToHost(BitConverter.ToInt32(inV5MsgSize, 0));
                            Log.PrintMessageFormat("DataProcessing() - msgSize={0}", size);
                            if (size < 4 || size > 8192 * 100) continue;

                            byte[] blMsg = await Reader(size - 4);
                            if (blMsg.Length < size - 4)
                                return false;
                            Log.PrintMessageFormat("DataProcessing() - datagram: {0}", System.Text.Encoding.UTF8.GetString(blMsg));

                            if (authMessageType == AUTHMESSAGETYPE.eRESPONSE_SIMPLE_PASSWORD_ACCEPTED_V6) {
                                Log.PrintMessageFormat("DataProcessing() - OnSimplePasswordAccepted_V6() invoking. Message is: {0}", System.Text.Encoding.UTF8.GetString(blMsg));
                                OnSimplePasswordAccepted_V6(new CNMessage(size - 4, authMessageType, blMsg, null));
                            } else 
                            if (authMessageType == AUTHMESSAGETYPE.eRESPONSE_KEYS_ACCEPTED) {
                                // The same four-byte minimum applies as for the _V6 keys case. A
                                // shorter payload throws and ends processing.
                                uint sessionId = (BitConverter.ToUInt32(blMsg, 0));
                                Log.PrintMessageFormat("DataProcessing() - ResponseKeysAccepted_V6() invoking: SessionId={0:X4}", sessionId);
                                OnResponseKeysAccepted_V6(new CNMessage(size - 4, authMessageType, blMsg, null));
                            } else { continue; }
                        } break;
                        // Token and TLS-certificate outcomes are merged. Either accepted type
                        // raises ResponseTokenAccepted, either denied type raises
                        // ResponseTokenDenied, and only the completion request passes its payload
                        // on, wrapped in AuthMsgCertificateCompletion.
                        case AUTHMESSAGETYPE.eRESPONSE_TOKEN_ACCEPTED: case AUTHMESSAGETYPE.eRESPONSE_TLS_CERTIFICATE_ACCEPTED: case AUTHMESSAGETYPE.eRESPONSE_TOKEN_DENIED: case AUTHMESSAGETYPE.eRESPONSE_TLS_CERTIFICATE_DENIED: case AUTHMESSAGETYPE.eREQUEST_TLS_CERTIFICATE_COMPLETION: {
                            byte[] inV5MsgSize = await Reader(4);
                            if (inV5MsgSize.Length < 4) return false;

                            int size = (int)MsgUtilities.NetToHost(BitConverter.ToInt32(inV5MsgSize, 0));
                            Log.PrintMessageFormat("DataProcessing() - msgSize={0}", size);
                            if (size < 4 || size > 8192 * 100) continue;

                            byte[] blMsg = await Reader(size - 4);
                            if (blMsg.Length < size - 4)
                                return false;
                            Log.PrintMessageFormat("DataProcessing() - datagram: {0}", System.Text.Encoding.UTF8.GetString(blMsg));

                            if (authMessageType == AUTHMESSAGETYPE.eRESPONSE_TOKEN_ACCEPTED || authMessageType == AUTHMESSAGETYPE.eRESPONSE_TLS_CERTIFICATE_ACCEPTED) {
                                Log.PrintMessageFormat("DataProcessing() - ResponseTokenAccepted() invoking. Message is: {0}", System.Text.Encoding.UTF8.GetString(blMsg));
                                OnResponseTokenAccepted(new CNMessage(size - 4, authMessageType, blMsg, null));
                            } else 
                            if (authMessageType == AUTHMESSAGETYPE.eRESPONSE_TOKEN_DENIED || authMessageType == AUTHMESSAGETYPE.eRESPONSE_TLS_CERTIFICATE_DENIED) {
                                Log.PrintMessageFormat("DataProcessing() - OnResponseTokenDenied() invoking. Message is: {0}", System.Text.Encoding.UTF8.GetString(blMsg));
                                OnResponseTokenDenied(new CNMessage(size - 4, authMessageType, blMsg, null));
                            } else 
                            if (authMessageType == AUTHMESSAGETYPE.eREQUEST_TLS_CERTIFICATE_COMPLETION) {
                                Log.PrintMessage("DataProcessing() - OnRequestTlsCertificateCompletion() invoking");
                                OnRequestTlsCertificateCompletion(new CNMessage(size - 4, authMessageType, blMsg, null));
                            } else { continue; }
                        } break;
                        // Both v9 credential outcomes raise no-payload events; the payload is only
                        // logged.
                        case AUTHMESSAGETYPE.eRESPONSE_CREDENTIAL_ACCEPTED_V9: case AUTHMESSAGETYPE.eRESPONSE_CREDENTIAL_DENIED_V9: {
                            byte[] inV5MsgSize = await Reader(4);
                            if (inV5MsgSize.Length < 4) return false;

                            int size = (int)MsgUtilities.NetToHost(BitConverter.ToInt32(inV5MsgSize, 0));
                            Log.PrintMessageFormat("DataProcessing() - msgSize={0}", size);
                            if (size < 4 || size > 8192 * 100) continue;

                            byte[] blMsg = await Reader(size - 4);
                            if (blMsg.Length < size - 4)
                                return false;
                            Log.PrintMessageFormat("DataProcessing() - datagram: {0}", System.Text.Encoding.UTF8.GetString(blMsg));

                            if (authMessageType == AUTHMESSAGETYPE.eRESPONSE_CREDENTIAL_ACCEPTED_V9) {
                                Log.PrintMessage("DataProcessing() - ResponseCredentialAccepted_v9() invoking");
                                OnResponseCredentialAccepted_v9(new CNMessage(size - 4, authMessageType, blMsg, null));
                            } 
                            else
                            if (authMessageType == AUTHMESSAGETYPE.eRESPONSE_CREDENTIAL_DENIED_V9) {
                                Log.PrintMessageFormat("DataProcessing() - ResponseCredentialDenied_v9() invoking. Message is: {0}", System.Text.Encoding.UTF8.GetString(blMsg));
                                OnResponseCredentialDenied_v9(new CNMessage(size - 4, authMessageType, blMsg, null));
                            }
                            else { continue; }
                        } break;
                        case AUTHMESSAGETYPE.eRESPONSE_SERVER_FAILURE: {
                            byte[] inV5MsgSize = await Reader(4);
                            if (inV5MsgSize.Length < 4) return false;

                            int size = (int)MsgUtilities.NetToHost(BitConverter.ToInt32(inV5MsgSize, 0));
                            Log.PrintMessageFormat("DataProcessing() - msgSize={0}", size);
                            if (size < 4 || size > 8192 * 100) continue;

                            byte[] blMsg = await Reader(size - 4);
                            if (blMsg.Length < size - 4) 
                                return false;
                            Log.PrintMessageFormat("DataProcessing() - datagram: {0}", System.Text.Encoding.UTF8.GetString(blMsg));

                            // Dispatches only when the payload is longer than four bytes, that is,
                            // a size above 8. For example, a size of 8 gives a 4-byte payload,
                            // which is read, logged and then dropped by continue without raising
                            // any event.
                            if (size - 4 > 4) {
                                Log.PrintMessage("DataProcessing() - ResponseServerFailure() invoking");
                                OnResponseServerFailure(new CNMessage ( size -4, authMessageType, blMsg, null ));
                            }
                            else { continue; }
                        } break;
                        // A simple-password rejection is reported through ResponseServerFailure.
                        // No length check like the one in the server-failure case applies, so even
                        // an empty payload is dispatched.
                        case AUTHMESSAGETYPE.eRESPONSE_SIMPLE_PASSWORD_REJECTED: {
                            byte[] inV5MsgSize = await Reader(4);
                            if (inV5MsgSize.Length < 4) return false;

                            int size = (int)MsgUtilities.NetToHost(BitConverter.ToInt32(inV5MsgSize, 0));
                            // This case logs the size before range-checking it, so out-of-range
                            // sizes still appear in the log.
                            Log.PrintMessage("DataProcessing() - ServerFailure message: msgSize=" + size);
                            if (size < 4 || size > 8192 * 100) continue;

                            byte[] blMsg = await Reader(size - 4);
                            if (blMsg.Length < size - 4)
                                return false;

                            Log.PrintMessage("DataProcessing() - ResponseServerFailure() invoking");
                            OnResponseServerFailure(new CNMessage(size - 4, authMessageType, blMsg, null));
                        } break;

                        // Reached only for defined enum values that have no case, because
                        // undefined values were skipped earlier. Only the prefix was consumed, so
                        // the following bytes are read as the next prefix. The value is logged
                        // after a cast to char.
                        default: {
                                Log.PrintMessageFormat("DataProcessing() - Not recofnized flag: {0}", (char)authMessageType);
                        } break;
                    }
                }
            }
            catch (Exception exception) {
                // Any exception ends processing: a failed stream read, an argument or
                // event-argument constructor that throws, or a handler that throws. It is logged
                // and not rethrown, so Processing completes normally.
                Log.PrintError(exception);
            }
            finally {
                // Runs on every exit, including the return false paths inside the loop, and writes
                // to both the console and the log.
                Console.WriteLine("DataProcessing(): EXIT");
                Log.PrintMessage("DataProcessing() - exit");
            }
            // Reached only after an exception, because the loop leaves the try block only by
            // returning or throwing.
            return true;
        }

        /// <summary>
        /// Asks the stream extension for exactly size bytes. Every caller compares the returned
        /// length with size and treats a shorter array as the end of the data.
        /// </summary>
        [MethodImpl   (MethodImplOptions.NoInlining)]
        private async Task<byte[]> Reader(int size) {
            return await stream.ReadBytesFromStream(size); 
        }

        /// <summary>
        /// Each On* helper raises its event with ?.Invoke. When no handler is attached, the
        /// argument object is never built and the message is dropped.
        /// </summary>
        [MethodImpl   (MethodImplOptions.NoInlining)]
        private void OnResponseInitialMessage                              (CNMessage msg) {
            responseInitialMessage?                              .Invoke(this, new AuthMsgInitialMessage                   (msg));
        }
        [MethodImpl   (MethodImplOptions.NoInlining)]
        private void OnResponseInitialMessage_v9                           (CNMessage msg) {
            responseInitialMessageV9?                            .Invoke(this, new AuthMsgInitialMessage_v9                (msg));
        }
        [MethodImpl   (MethodImplOptions.NoInlining)]
        private void OnResponseInitialMessage_v10                          (CNMessage msg) {
            responseInitialMessageV10?                           .Invoke(this, new AuthMsgInitialMessage_v10               (msg));
        }
        [MethodImpl   (MethodImplOptions.NoInlining)]
        private void OnResponseSSPICredentialChallenge                     (CNMessage msg) {
            responseSSPICredentialChallenge?                     .Invoke(this, new AuthResponseSSPICredentialChallenge     (msg));
        }
        [MethodImpl   (MethodImplOptions.NoInlining)]
        private void OnResponseSSPICredentialAccepted_V6                   (CNMessage msg) {
            responseSSPICredentialAcceptedV6?                    .Invoke(this, new AuthResponseSSPICredentialAccepted_V6   (msg));
        }
        [MethodImpl   (MethodImplOptions.NoInlining)]
        private void OnResponseKeysAccepted_V6                             (CNMessage msg) {
            // Takes the first four payload bytes, casts them to uint and passes them through
            // NetToHost. The payload must therefore hold at least four bytes, which the dispatch
            // code has already required by reading it for the log.
            responseKeysAcceptedV6?                              .Invoke(this, MsgUtilities.NetToHost((uint)BitConverter.ToInt32(msg.Message, 0)));
        }
        [MethodImpl   (MethodImplOptions.NoInlining)]
        private void OnResponseSSPICredentialsDenied                       (CNMessage msg) {
            // msg is not used; handlers receive only the sender.
            responseSSPICredentialsDenied?                       .Invoke(this                                                                );
        }
        [MethodImpl   (MethodImplOptions.NoInlining)]
        private void OnInitiateSimplePasswordNegotiation_V6                (CNMessage msg) {
            initiateSimplePasswordNegotiationV6?                 .Invoke(this, new AuthMsgInitiateSimplePassword_V6        (msg));
        }
        [MethodImpl   (MethodImplOptions.NoInlining)]
        private void OnSimplePasswordNegotiation_V6                        (CNMessage msg) {
            simplePasswordNegotiationV6?                         .Invoke(this, new AuthMsgSimplePasswordNegotiation_V6     (msg));
        }
        [MethodImpl   (MethodImplOptions.NoInlining)]
        private void OnSimplePasswordAccepted_V6                           (CNMessage msg) {
            simplePasswordAcceptedV6?                            .Invoke(this, new AuthMsgSimplePasswordAccepted_V6        (msg));
        }
        [MethodImpl   (MethodImplOptions.NoInlining)]
        private void OnResponseServerFailure                               (CNMessage msg) {
            responseServerFailure?                               .Invoke(this, new AuthMsgServerFailure                    (msg));
        }
        [MethodImpl   (MethodImplOptions.NoInlining)]
        private void OnResponseCredentialAccepted_v9                       (CNMessage msg) {
            // Also called for eRESPONSE_JOIN_SESSION_ACCEPTED_V6, and passes no payload in either
            // case.
            responseCredentialAcceptedV9?                        .Invoke(this                                                                );
        }
        [MethodImpl   (MethodImplOptions.NoInlining)]
        private void OnResponseCredentialDenied_v9                         (CNMessage msg) {
            responseCredentialDeniedV9?                          .Invoke(this                                                                );
        }
        [MethodImpl   (MethodImplOptions.NoInlining)]
        private void OnResponseTokenAccepted                               (CNMessage msg) {
            // Shared by token-accepted and TLS-certificate-accepted messages, so handlers cannot
            // tell which one arrived.
            responseTokenAccepted?                               .Invoke(this                                                                );
        }
        [MethodImpl   (MethodImplOptions.NoInlining)]
        private void OnResponseTokenDenied                                 (CNMessage msg) {
            // Shared by token-denied and TLS-certificate-denied messages.
            responseTokenDenied?                                 .Invoke(this                                                                );
        }
        [MethodImpl   (MethodImplOptions.NoInlining)]
        private void OnRequestTlsCertificateCompletion                     (CNMessage msg) {
            requestTlsCertificateCompletion?                     .Invoke(this, new AuthMsgCertificateCompletion            (msg));
        }

        /// <summary>
        /// The logger is created on first access, from Proxy.Debug.Log and this parser, and then
        /// cached in instanceLogger.
        /// </summary>
        private InstanceLogger Log                                       { [MethodImpl(MethodImplOptions.NoInlining)]    get => instanceLogger ??= new InstanceLogger(Proxy.Debug.Log, this); }
        private InstanceLogger   instanceLogger;
        /// <summary>
        /// Set once in the constructor and read only through Reader on the processing task.
        /// </summary>
        private Stream           stream;
    } // public sealed class ConnectionNegotiatorDataParser
}
