/*
 * Turns a byte stream that may be encrypted into decoded protocol messages and hands each one to
 * an IAsfMessagesAndDataHandler. ReadLoopAsync reads chunks into one buffer and feeds them to
 * Parse, a byte-level state machine whose fields hold a partly read message from one chunk to the
 * next. When a message is complete, Dispatch picks a handler method by opcode and, for control
 * messages, by subcode; most of those methods decode the bytes with AsfCodec and forward the
 * result. Decryption covers the bytes parsed after SetCryptography is called, including the rest
 * of a chunk already read, so the call has to happen while the message after which encryption
 * starts is being dispatched.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.Security;
using PrxLog = Proxy.Mono.Utility.PrxLog;

// ASF data reader.
// Classifies incoming transport data into meaningful software events.
//
// ASF framing (chosen here; the same classes write it, see AsfDataWriter). The byte stream is a
// sequence of messages, each starting with an opcode byte (IWireProtocol.v2.cs Opcode):
//   1..240 (ASFMSG_DATA_MIN..MAX)  data: the opcode is the count of data bytes that follow; they
//                                  belong to the medium the peer last started with MEDIUMSTART.
//   ASFMSG_TIME                    4 bytes: milliseconds (ASF_TIME).
//   ASFMSG_TICK                    1 byte: hundredths (ASF_TICK).
//   any other opcode               a 16-bit size, then that many message bytes:
//     ASFMSG_SYSTEM_CONTROL        subcode, then the fields of the message type,
//     ASFMSG_MEDIUM_CONTROL        medium, subcode, then the fields,
//     ASFMSG_MEDIUMSTART/CHANGE/STOP  medium, then the fields;
//     INDEX, INTERNAL and RESERVED messages are skipped.
// So a message is its packed layout (opcode, header, fields; AsfCodec) with the size put after the
// opcode. All integers are big-endian. Once the connection negotiator has agreed on keys, every
// byte after the sender's MEDIUMSTOP of MEDIUM_CONNECTION_NEGOTIATION is encrypted with ICryptoV6
// (a stream cipher) in that direction, the size and opcode included.


namespace Proxy.Mono.Transport.PrxNetClient
{
	/// <summary>
	/// Instances keep parse state between reads, so one reader serves one stream, and ReadLoopAsync
	/// must not run twice at once on the same instance.
	/// </summary>
	internal sealed class AsfDataReader
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public AsfDataReader(IAsfMessagesAndDataHandler handler) {
			this.asfHandler = handler;
		}

		/// <summary>
		/// Set only through SetCryptography, and decryptStream is updated with it.
		/// </summary>
		private ICryptoV6 cryptography;
		private IAsfMessagesAndDataHandler asfHandler;
		private AsfState parsingState = AsfState.NeedAsfOpcode;
		/// <summary>
		/// Opcode of the message being assembled; Begin copies it into byte 0, and Dispatch reads
		/// it after the last byte to choose a handler.
		/// </summary>
		private int currentOpcode;
		/// <summary>
		/// Big-endian 16-bit size built one byte per Parse call: bytes 0x01 then 0x02 give 0x0102 =
		/// 258.
		/// </summary>
		private int messageSize;
		/// <summary>
		/// Counts down the size bytes still missing while in NeedAsfSize, and the message bytes
		/// still missing in the two collecting states.
		/// </summary>
		private int messageBytesLeft;
		/// <summary>
		/// Allocated at full length by Begin; the write index is its length minus messageBytesLeft,
		/// so it fills front to back across any number of reads.
		/// </summary>
		private byte[] currentMessage;
		private bool decryptStream;
		private PrxLog.InstanceLogger instanceLogger;

		public ICryptoV6 Cryptography {
			get {
				return this.cryptography;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set {
				this.cryptography = value;
				// Assigning null stops decryption for bytes not yet decrypted; bytes already
				// decrypted in the buffer stay as they are.
				this.decryptStream = value != null;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetCryptography(ICryptoV6 cryptography) {
			this.Cryptography = cryptography;
		}

		/// <summary>
		/// Reads the stream (asked anew before each read, as TLS may replace it) until it ends,
		/// decrypting from the point the cryptography is set, and hands each message on.
		/// </summary>
		public async Task ReadLoopAsync(Func<Stream> stream, CancellationToken token) {
			// One buffer is reused for every read and decrypted in place, so each byte must pass
			// through the stream cipher exactly once.
			byte[] buffer = new byte[16384];
			int count;
			// A read returning 0 ends the method. Parse state survives between reads, so a message
			// split over two chunks continues where it stopped.
			while ((count = await stream().ReadAsync(buffer, 0, buffer.Length, token)) > 0) {
				// Index in this chunk up to which bytes are already decrypted; 0 means none yet.
				int plainEnd = 0;
				for (int pos = 0; pos < count; ) {
					// Decrypts the rest of the chunk once, either at its start or at the first
					// byte parsed after the cryptography was set. Example: count 100, a message
					// ends at index 40 and its handler sets the cryptography, so pos becomes 41,
					// bytes 41..99 are decrypted, plainEnd becomes 100, and no byte of this chunk
					// is decrypted again.
					if (this.decryptStream && plainEnd <= pos) {
						this.Cryptography.Decrypt(buffer, pos, count - pos, buffer, pos);
						plainEnd = count;
					}
					// Parse consumes at least one byte per call, so pos always advances and the
					// loop ends at count. Awaiting it lets a handler finish, for example a TLS
					// switch or a cipher change, before the next byte is looked at.
					pos += await this.Parse(buffer, pos, count - pos);
				}
			}
		}

		// Consumes bytes of one message (at least one), and hands the message on when complete.
		private async Task<int> Parse(byte[] buffer, int offset, int count) {
			// Needs count of at least 1 and offset inside the buffer. The return value is the
			// number of bytes used from offset.
			switch (this.parsingState) {
				case AsfState.NeedAsfOpcode:
					this.currentOpcode = buffer[offset];
					// Data opcodes carry no size and no header: the opcode itself is the byte
					// count and is not stored, so opcode 5 allocates a 5-byte array that receives
					// exactly the next 5 bytes.
					if (this.currentOpcode >= (int)Opcode.ASFMSG_DATA_MIN && this.currentOpcode <= (int)Opcode.ASFMSG_DATA_MAX)
						this.Begin(AsfState.NeedAsfDataBytes, this.currentOpcode, 0);
					else if (this.currentOpcode == (int)Opcode.ASFMSG_TIME || this.currentOpcode == (int)Opcode.ASFMSG_TICK)
						this.Begin(AsfState.NeedAsfMessageBytes, this.currentOpcode == (int)Opcode.ASFMSG_TIME ? 4 : 1, 1);
					else {
						// Any other opcode, including ones Dispatch ignores, still has its 2-byte
						// size read, so its bytes are consumed and the stream stays aligned on
						// message boundaries.
						this.parsingState = AsfState.NeedAsfSize;
						this.messageSize = 0;
						this.messageBytesLeft = 2;
					}
					return 1;
				case AsfState.NeedAsfSize:
					this.messageSize = (this.messageSize << 8) | buffer[offset];
					if (--this.messageBytesLeft == 0) {
						// Header 1 reserves byte 0 for the opcode and the size bytes are not
						// stored, which gives the packed layout that AsfCodec.Decode reads.
						this.Begin(AsfState.NeedAsfMessageBytes, this.messageSize, 1);
						// A zero size leaves nothing to collect, and the default branch would then
						// consume 0 bytes and stall the read loop, so the one-byte message is
						// dispatched here.
						if (this.messageSize == 0)
							await this.Dispatch();
					}
					return 1;
				default:
					// Takes only as much of the chunk as the message still needs and leaves the
					// rest for the next call. Example: TIME has a 5-byte array with 4 bytes left;
					// a chunk with 3 bytes fills indexes 1..3 and leaves 1.
					int n = Math.Min(count, this.messageBytesLeft);
					Array.Copy(buffer, offset, this.currentMessage, this.currentMessage.Length - this.messageBytesLeft, n);
					this.messageBytesLeft -= n;
					if (this.messageBytesLeft == 0)
						await this.Dispatch();
					return n;
			}
		}

		/// <summary>
		/// header is 1 when the array starts with the opcode and 0 for data; size counts only the
		/// bytes still to be read from the stream, so the array is header + size long.
		/// </summary>
		private void Begin(AsfState state, int size, int header) {
			this.parsingState = state;
			this.messageBytesLeft = size;
			this.currentMessage = new byte[header + size];
			if (header > 0)
				this.currentMessage[0] = (byte)this.currentOpcode;
		}

		private async Task Dispatch() {
			// Takes the finished array before the state is reset; the next Begin allocates a new
			// array, so a handler keeps the one it was given.
			byte[] message = this.currentMessage;
			// Reset before any handler runs, so the byte parsed after this dispatch is read as an
			// opcode even if a handler changes the cryptography or the stream.
			this.parsingState = AsfState.NeedAsfOpcode;
			if (this.currentOpcode >= (int)Opcode.ASFMSG_DATA_MIN && this.currentOpcode <= (int)Opcode.ASFMSG_DATA_MAX) {
				// Data bytes go out raw, without the opcode, and the call is awaited, so parsing
				// waits for the handler.
				await this.asfHandler.OnDataMessage(message);
				return;
			}
			// Opcodes with no case here end with their bytes read and discarded.
			switch ((Opcode)this.currentOpcode) {
				case Opcode.ASFMSG_TICK: this.OnAsfTick(message); break;
				case Opcode.ASFMSG_TIME: this.OnAsfTime(message); break;
				case Opcode.ASFMSG_MEDIUMSTART: this.OnMediumStart(message); break;
				case Opcode.ASFMSG_MEDIUMCHANGE: this.OnMediumChange(message); break;
				case Opcode.ASFMSG_MEDIUMSTOP: this.OnMediumStop(message); break;
				case Opcode.ASFMSG_MEDIUM_CONTROL:
					// The subcode sits at index 2, after opcode and medium. A message of 2 bytes
					// or fewer is switched on 0 so that it is never indexed past its end.
					switch (message.Length > 2 ? (MEDIUM_CONTROL_SUBCODE)message[2] : 0) {
						case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_START: this.OnMediumReqStart(message); break;
						case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_STOP: this.OnMediumReqStop(message); break;
						case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_SET_COMPRESSION: this.OnMediumSetCompression(message); break;
						case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_ACTUAL_PROTOCOL: this.OnMediumFyiActualProtocol(message); break;
						case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_SHOWMESSAGE: this.OnMediumFyiShowMessage(message); break;
						case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_RESTRICT_RIGHTS: this.OnMediumRestrictRights(message); break;
						case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_AUTOCHECKPOINT: this.OnMediumRequestAutocheckpoint(message); break;
						case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_COMMAND: this.OnMediumRequestCommand(message); break;
						case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_SCREENCOMPLETE: this.OnMediumFyiScreenComplete(message); break;
						case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_SCREENPARAMETERS: this.OnMediumRequestScreenparameters(message); break;
						case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_ACTUALSCREENPARAMETERS: this.OnMediumFyiActualScreenParameters(message); break;
						case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_METADATA: this.OnMediumFyiMetadata(message); break;
						case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_SCREENRESOLUTION: this.OnMediumFyiScreenResolution(message); break;
						case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_CONTROLID_I64: this.OnMediumFyiControlIdI64(message); break;
						case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_CONTROLID_GUID: this.OnMediumFyiControlIdGuid(message); break;
					}
					break;
				case Opcode.ASFMSG_SYSTEM_CONTROL:
					// The subcode sits at index 1, right after the opcode, and a 1-byte message is
					// switched on 0.
					switch (message.Length > 1 ? (SYSTEM_CONTROL_SUBCODE)message[1] : 0) {
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_VERSIONCHECK: this.OnSysVersionCheck(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_USERID: this.OnSysFyiUserId(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_SET_ENCRYPTION: this.OnSysSetEncryption(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_ENCRYPTION: this.OnSysReqEncryption(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_APPSINKATTACHED: this.OnSysFyiAppSinkAttached(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_APPLICATION: this.OnSysReqApplication(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_KEEPALIVE: this.OnSysFyiKeepAlive(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_PAUSETIME: this.OnSysReqPauseTime(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_RESUMETIME: this.OnSysReqResumeTime(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_USERID_EX: this.OnSysFyiUserIdEx(message); break;
						// Awaited, unlike most other cases, so no further byte is parsed or read
						// until the handler finishes. Because ReadLoopAsync asks for the stream
						// before each read, a replaced stream is used from the next read on.
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_TLS: await this.asfHandler.OnSysReqTls(); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VERSION: this.OnSysFyiVersion(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ACTIVEID_I64: this.OnSysFyiActiveIdI64(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_SESSIONLENGTH: this.OnSysFyiSessionLength(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ENDOFSESSION: this.OnSysFyiEndOfSession(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ERRORCODE: this.OnSysFyiErrorCode(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VERSIONDETAIL: this.OnSysFyiVersionDetail(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ACP: this.OnSysFyiAcp(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_APPLICATIONS: this.OnSysFyiApplications(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_TRIALINFORMATION: this.OnSysFyiTrialInformation(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_CONNECTPROGRESS: this.OnSysFyiConnectProgress(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_NONFATALERROR: this.OnSysFyiNonFatalError(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ACTIVEID_GUID: this.OnSysFyiActiveIdGuid(message); break;
						// Awaited for the same reason as SUBCODE_SYS_REQ_TLS above.
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_TLS: await this.asfHandler.OnSysFyiTls(); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_APPOPTIONS: this.OnSysReqAppOptions(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_APPOPTIONS: this.OnSysFyiAppOptions(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VIEWER_ENTERED_JOINT_I64: this.OnSysFyiViewerEnteredJointI64(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VIEWER_LEFT_JOINT_I64: this.OnSysFyiViewerLeftJointI64(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VIEWER_ENTERED_JOINT_GUID: this.OnSysFyiViewerEnteredJointGuid(message); break;
						case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VIEWER_LEFT_JOINT_GUID: this.OnSysFyiViewerLeftJointGuid(message); break;
					}
					break;
			}
		}

		// System:FYI:ACP

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiAcp(byte[] message) {
			this.Log.WriteDebug("Calling raise event.");
			// Logs first, then forwards the decoded struct unchanged.
			this.asfHandler.OnSysFyiAcp(AsfCodec.Decode<ASF_FYI_ACP>(message));
		}

		// System:FYI:ErrorCode

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiErrorCode(byte[] message) {
			ASF_FYI_ERRORCODE n = AsfCodec.Decode<ASF_FYI_ERRORCODE>(message);

			// The decoded error code is only logged here; the handler decides what it means.
			this.Log.WriteDebug("Error code: " + n.ErrorCode);
			this.asfHandler.OnSysFyiErrorCode(n);
		}

		// System:FYI:UserId

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiUserId(byte[] message) {
			ASF_FYI_USER_ID n = AsfCodec.Decode<ASF_FYI_USER_ID>(message);

			this.Log.WriteDebug("user ident: " + n.UserLogin);
			this.asfHandler.OnSysFyiUserId(n);
		}

		// System:FYI:UserIdEx

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiUserIdEx(byte[] message) {
			this.asfHandler.OnSysFyiUserIdEx(AsfCodec.Decode<ASF_FYI_USER_ID_EX>(message));
		}

		// System:VersionCheck

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysVersionCheck(byte[] message) {
			this.asfHandler.OnSysReqVersionCheck(AsfCodec.Decode<ASF_REQ_VERSION_CHECK_WITH_STORAGE>(message));
		}

		// System:FYI:Version

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiVersion(byte[] message) {
			this.asfHandler.OnSysFyiVersion(AsfCodec.Decode<ASF_FYI_VERSION>(message));
		}

		// System:FYI:Keepalive

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiKeepAlive(byte[] message) {
			this.Log.WriteDebug("Keep Alive");
			// The message bytes are not decoded; only the event reaches the handler.
			this.asfHandler.OnSysFyiKeepAlive();
		}

		// System:Req:Encryption

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysReqEncryption(byte[] message) {
			this.asfHandler.OnSysReqEncryption(AsfCodec.Decode<ASF_SET_OR_REQ_ENCRYPTION>(message));
		}

		// System:Setting:Encryption

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysSetEncryption(byte[] message) {
			this.asfHandler.OnSysSetEncryption(AsfCodec.Decode<ASF_SET_OR_REQ_ENCRYPTION>(message));
		}

		// System:Req:Application

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysReqApplication(byte[] message) {
			this.asfHandler.OnSysReqApplication(AsfCodec.Decode<ASF_REQ_APPLICATION>(message));
		}

		// System:FYI:Applications

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiApplications(byte[] message) {
			this.asfHandler.OnSysFyiApplications(AsfCodec.Decode<ASF_FYI_APPLICATIONS>(message));
		}

		// System:FYI:ConnectProgress

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiConnectProgress(byte[] message) {
			this.asfHandler.OnSysFyiConnectProgress(AsfCodec.Decode<ASF_FYI_CONNECTPROGRESS>(message));
		}

		// System:FYI:AppSinkAttached

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiAppSinkAttached(byte[] message) {
			this.asfHandler.OnSysFyiAppSinkAttached(AsfCodec.Decode<ASF_FYI_APPSINKATTACHED>(message));
		}

		// System:FYI:ViewerEnteredJoint:int64

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiViewerEnteredJointI64(byte[] message) {
			this.asfHandler.OnSysFyiViewerEnteredJointI64(AsfCodec.Decode<ASF_FYI_VIEWER_ENTERED_JOINT_I64>(message));
		}

		// System:FYI:ViewerLeftJoint:int64

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiViewerLeftJointI64(byte[] message) {
			this.asfHandler.OnSysFyiViewerLeftJointI64(AsfCodec.Decode<ASF_FYI_VIEWER_ENTERED_JOINT_I64>(message));
		}

		// System:FYI:ViewerEnteredJoint:Guid

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiViewerEnteredJointGuid(byte[] message) {
			this.asfHandler.OnSysFyiViewerEnteredJointGuid(AsfCodec.Decode<ASF_FYI_VIEWER_ENTERED_JOINT_GUID>(message));
		}

		// System:FYI:ViewerLeftJoint:Guid

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiViewerLeftJointGuid(byte[] message) {
			this.asfHandler.OnSysFyiViewerLeftJointGuid(AsfCodec.Decode<ASF_FYI_VIEWER_ENTERED_JOINT_GUID>(message));
		}

		// System:FYI:ActiveID:Guid

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiActiveIdGuid(byte[] message) {
			this.asfHandler.OnSysFyiActiveIdGuid(AsfCodec.Decode<ASF_FYI_ACTIVEID_GUID>(message));
		}

		// System:FYI:ActiveID:int64

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiActiveIdI64(byte[] message) {
			this.asfHandler.OnSysFyiActiveIdI64(AsfCodec.Decode<ASF_FYI_ACTIVEID_I64>(message));
		}

		// System:FYI:VersionDetail

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiVersionDetail(byte[] message) {
			this.asfHandler.OnSysFyiVersionDetail(AsfCodec.Decode<ASF_FYI_VERSIONDETAIL>(message));
		}

		// System:FYI:AppOptions

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiAppOptions(byte[] message) {
			this.asfHandler.OnSysFyiAppOptions(AsfCodec.Decode<ASF_FYI_APPOPTIONS>(message));
		}

		// System:FYI:EndOfSession

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiEndOfSession(byte[] message) {
			// Any bytes after the subcode are ignored; only the event is forwarded.
			this.asfHandler.OnSysFyiEndOfSession();
		}

		// System:FYI:SessionLength

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiSessionLength(byte[] message) {
			this.asfHandler.OnSysFyiSessionLength(AsfCodec.Decode<ASF_FYI_SESSIONLENGTH>(message));
		}

		// System:FYI:TrialInformation

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiTrialInformation(byte[] message) {
			this.asfHandler.OnSysFyiTrialInformation(AsfCodec.Decode<ASF_FYI_TRIALINFORMATION>(message));
		}

		// System:FYI:NonFatalError

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysFyiNonFatalError(byte[] message) {
			this.asfHandler.OnSysFyiNonFatalError(AsfCodec.Decode<ASF_FYI_NONFATALERROR>(message));
		}

		// System:Req:PauseTime

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysReqPauseTime(byte[] message) {
			this.asfHandler.OnSysReqPauseTime(AsfCodec.Decode<ASF_REQ_PAUSETIME>(message));
		}

		// System:Req:ResumeTime

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysReqResumeTime(byte[] message) {
			this.asfHandler.OnSysReqResumeTime(AsfCodec.Decode<ASF_REQ_RESUMETIME>(message));
		}

		// System:Req:AppOptions

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSysReqAppOptions(byte[] message) {
			this.asfHandler.OnSysReqAppOptions(AsfCodec.Decode<ASF_SYS_REQ_APPOPTIONS>(message));
		}

		// int16:Stop

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumStop(byte[] message) {
			// The reader does not turn on decryption here by itself; bytes after this message are
			// decrypted only if SetCryptography has been called by the time Dispatch returns.
			this.asfHandler.OnMediumStop(AsfCodec.Decode<ASF_MEDIUM_STOP>(message));
		}

		// int16:Start

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumStart(byte[] message) {
			// Only forwarded: the reader does not record which medium later data messages belong
			// to, so the handler has to keep that.
			this.asfHandler.OnMediumStart(AsfCodec.Decode<ASF_MEDIUM_START>(message));
		}

		// int16:Change

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumChange(byte[] message) {
			this.asfHandler.OnMediumChange(AsfCodec.Decode<ASF_MEDIUM_CHANGE>(message));
		}

		// int16:Req:Start

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumReqStart(byte[] message) {
			this.asfHandler.OnMediumControlReqStart(AsfCodec.Decode<ASF_MEDIUM_REQ_START>(message));
		}

		// int16:Req:Stop

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumReqStop(byte[] message) {
			this.asfHandler.OnMediumControlReqStop(AsfCodec.Decode<ASF_MEDIUM_REQ_STOP>(message));
		}

		// int16:Set:Compression

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumSetCompression(byte[] message) {
			this.asfHandler.OnMediumControlSetCompression(AsfCodec.Decode<ASF_PAYLOAD_SET_COMPRESSION>(message));
		}

		// int32:fyi:actualProtocol

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumFyiActualProtocol(byte[] message) {
			this.asfHandler.OnMediumControlFyiActualProtocol(AsfCodec.Decode<ASF_MED_FYI_ACTUAL_PROTOCOL>(message));
		}

		// int64:Req:RestrictRights

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumRestrictRights(byte[] message) {
			this.asfHandler.OnMediumControlRestrictRights(AsfCodec.Decode<ASF_MED_RESTRICT_RIGHTS>(message));
		}

		// metadata

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumFyiMetadata(byte[] message) {
			this.asfHandler.OnMediumControlFyiMetadata(AsfCodec.Decode<ASF_MED_FYI_METADATA>(message));
		}

		// dimensions:fyi:actualScreenParameters

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumFyiActualScreenParameters(byte[] message) {
			this.asfHandler.OnMediumControlFyiActualScreenParameters(AsfCodec.Decode<ASF_MED_FYI_ACTUALSCREENPARAMETERS>(message));
		}

		// fyi:screenResolution

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumFyiScreenResolution(byte[] message) {
			this.asfHandler.OnMediumControlFyiScreenResolution(AsfCodec.Decode<ASF_MED_FYI_SCREENRESOLUTION>(message));
		}

		// fyi:screenComplete

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumFyiScreenComplete(byte[] message) {
			this.asfHandler.OnMediumControlFyiScreenComplete(AsfCodec.Decode<ASF_MED_FYI_SCREENCOMPLETE>(message));
		}

		// fyi:controlIdGuid

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumFyiControlIdGuid(byte[] message) {
			this.asfHandler.OnMediumControlFyiControlIdGuid(AsfCodec.Decode<ASF_MED_FYI_CONTROLID_GUID>(message));
		}

		// fyi:controlIdI64

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumFyiControlIdI64(byte[] message) {
			this.asfHandler.OnMediumControlFyiControlIdI64(AsfCodec.Decode<ASF_MED_FYI_CONTROLID_I64>(message));
		}

		// fyi:ShowMessage

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumFyiShowMessage(byte[] message) {
			this.asfHandler.OnMediumControlFyiShowMessage(AsfCodec.Decode<ASF_MED_FYI_SHOWMESSAGE>(message));
		}

		// download:Req:Autocheckpoint

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumRequestAutocheckpoint(byte[] message) {
			this.asfHandler.OnMediumRequestAutocheckpoint(AsfCodec.Decode<ASF_MED_REQ_AUTOCHECKPOINT>(message));
		}

		// dimensions:Req:ScreenParameters

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumRequestScreenparameters(byte[] message) {
			this.asfHandler.OnMediumRequestScreenparameters(AsfCodec.Decode<ASF_MED_REQ_SCREENPARAMETERS>(message));
		}

		// download:Req:Command

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMediumRequestCommand(byte[] message) {
			this.asfHandler.OnMediumRequestCommand(AsfCodec.Decode<ASF_MED_REQ_COMMAND>(message));
		}

		// ASF timer pulse

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnAsfTick(byte[] message) {
			// The opcode plus 1 byte form the message decoded as ASF_TICK.
			this.asfHandler.OnAsfTick(AsfCodec.Decode<ASF_TICK>(message));
		}

		// System:FYI:Time

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnAsfTime(byte[] message) {
			// The opcode plus 4 bytes form the message decoded as ASF_TIME.
			this.asfHandler.OnAsfTime(AsfCodec.Decode<ASF_TIME>(message));
		}

		private PrxLog.InstanceLogger Log {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get {
				if (this.instanceLogger != null)
					return this.instanceLogger;

				// Created on first use and cached, so readers that never log never create a
				// logger.
				return this.instanceLogger = new PrxLog.InstanceLogger(Proxy.Debug.Log, this);
			}
		}

		/// <summary>
		/// NeedAsfMessageBytes and NeedAsfDataBytes are both handled by Parse's default branch;
		/// they differ only in whether Begin stored the opcode at byte 0.
		/// </summary>
		private enum AsfState {
			NeedAsfOpcode,
			NeedAsfSize,
			NeedAsfMessageBytes,
			NeedAsfDataBytes
		}
	}
}
