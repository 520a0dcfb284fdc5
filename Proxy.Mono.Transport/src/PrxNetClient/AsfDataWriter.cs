/*
 * Builds the binary messages of a proxy control protocol and writes them to one shared transport
 * stream. Each public Send method lays out an opcode, subcode and operands, with multi-byte
 * numbers written high byte first, and passes the array to Send. Send adds a 16-bit size after the
 * opcode, except for data, time and tick messages. Under a one-slot semaphore it writes the
 * message, encrypting it with Cryptography once encryption is on. The stream comes from a
 * constructor or a later UpgradeStream call and must be set before the first message is sent.
 */
using Proxy.Mono.Transport.PrxNetClient.Asf;
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Transport;
using Proxy.Mono.Transport.Security;

namespace Proxy.Mono.Transport.PrxNetClient
{
    /// <summary>
    /// Only Send touches the stream for message traffic. The other Send methods just build unframed
    /// messages, and a size prefix is never written by hand.
    /// </summary>
    internal sealed class AsfDataWriter : IAsfDataWriter
    {
        /// <summary>
        /// A writer that has no stream yet (UpgradeStream gives it one) and sends nothing while
        /// the connection is closing.
        /// </summary>
        public AsfDataWriter(Func<bool> isClosing) : this(null, false, false)
        {
            // The chained constructor leaves the stream null and flushing on, so UpgradeStream
            // must supply a stream before anything is sent. isClosing is only set here; the other
            // constructor leaves it null, so Send never skips a message.
            this.isClosing = isClosing;
        }

        /// <summary>
        /// Used when the transport stream is already known. isSsl only decides whether every write
        /// is followed by a flush.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AsfDataWriter(Stream s, bool isSsl, bool needReceiveUpgradeStream)
        {
            transportStream = s;
            if (needReceiveUpgradeStream)
                transportStreamBeforeUpgrade = s;
            // Non-SSL streams are flushed after each write. SSL streams are left unflushed until
            // FlushAsync is called.
            needFlush = !isSsl;

            // The count of one makes sends run one at a time, so two messages never interleave on
            // the stream and the switch to encryption falls between whole messages.
            syncSend = new SemaphoreSlim(1);
        }

        /// <summary>
        /// Swaps the stream that all later writes go to and recomputes the flush rule. The
        /// semaphore, the cryptography object and the encryption flag carry over unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpgradeStream(Stream s, bool isSsl, bool needReceiveUpgradeStream)
        {
            transportStream = s;
            if (needReceiveUpgradeStream)
                transportStreamBeforeUpgrade = s;
            needFlush = !isSsl;
        }


        //------------------------------------------------------------------
        // Medium
        //------------------------------------------------------------------

        /// <summary>
        /// 전송 개시 요구
        /// </summary>
        /// <param name="mediumType">매체 타입</param>
        /// <param name="protocolVersion">전송 개시를 요구하는 프로토콜 버전</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMediumControlReqStart(MediumType mediumType, ushort protocolVersion)
        {
            // The version is split high byte first. For example, 0x0102 gives the bytes 0x01,
            // 0x02, so the message is 5 bytes before framing.
            byte[] buffer =
            {
                (byte) Opcode.ASFMSG_MEDIUM_CONTROL,
                (byte) mediumType,
                (byte) MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_START,
                (byte) (protocolVersion >> 8),
                (byte) (protocolVersion & 0xFF)
            };
            Send(buffer);
        }

        /// <summary>
        /// 전송 중지 요구
        /// </summary>
        /// <param name="mediumType">매체 타입</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMediumControlReqStop(MediumType mediumType)
        {
            byte[] buffer =
            {
                (byte) Opcode.ASFMSG_MEDIUM_CONTROL,
                (byte) mediumType,
                (byte) MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_STOP
            };
            Send(buffer);
        }

        /// <summary>
        /// 데이터 압축 설정
        /// </summary>
        /// <param name="mediumType">매체 타입</param>
        /// <param name="compType">압축 종류</param>
        /// <param name="level">압축 레벨(0는 속도 우선, 1는 밸런스, 2는 압축률 우선)</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMediumControlSetCompression(MediumType mediumType, CompressionType compType, int level)
        {
            // Layout: opcode, medium, subcode, a 16-bit compression type, then a 32-bit level. For
            // example, level 2 is written as 00 00 00 02.
            byte[] buffer =
            {
                (byte) Opcode.ASFMSG_MEDIUM_CONTROL,
                (byte) mediumType,
                (byte) MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_SET_COMPRESSION,
                (byte) ((ushort) compType >> 8),
                (byte) compType,
                (byte) (level >> 24),
                (byte) (level >> 16),
                (byte) (level >> 8),
                (byte) level
            };
            Send(buffer);
        }

        /// <summary>
        /// PrxyExec 식별 Guild전송
        /// </summary>
        /// <param name="mediumType">매체 타입</param>
        /// <param name="exeGuid">PrxyExec 식별 Guild</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMediumControlFyiControlIdGUID(MediumType mediumType, Guid exeGuid)
        {
            // Guid.ToByteArray gives 16 bytes, so the buffer is 19 bytes with the GUID starting at
            // offset 3.
            var guidBytes = exeGuid.ToByteArray();

            var buffer = new byte[3 + guidBytes.Length];

            buffer[0] = (byte) Opcode.ASFMSG_MEDIUM_CONTROL;
            buffer[1] = (byte) mediumType;
            buffer[2] = (byte) MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_CONTROLID_GUID;
            Array.Copy(guidBytes, 0, buffer, 3, guidBytes.Length);

            Send(buffer);
        }

        /// <summary>
        /// 실제 프로토콜 통지
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMediumControlFyiActualProtocol(ushort actualProtocol)
        {
            // This notice is not tied to a medium, so MEDIUM_NONE fills the medium byte.
            byte[] buffer =
            {
                (byte) Opcode.ASFMSG_MEDIUM_CONTROL,
                (byte) MediumType.MEDIUM_NONE,
                (byte) MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_ACTUAL_PROTOCOL,
                (byte) (actualProtocol >> 8),
                (byte) (actualProtocol & 0xFF)
            };
            Send(buffer);
        }

        /// <summary>
        /// 매체 시동
        /// </summary>
        /// <param name="mediumType">매체 타입</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMediumStart(MediumType mediumType)
        {
            byte[] buffer =
            {
                (byte) Opcode.ASFMSG_MEDIUMSTART,
                (byte) mediumType
            };
            Send(buffer);
        }

        /// <summary>
        /// 매체 정지
        /// </summary>
        /// <param name="mediumType">매체 타입</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMediumStop(MediumType mediumType)
        {
            byte[] buffer =
            {
                (byte) Opcode.ASFMSG_MEDIUMSTOP,
                (byte) mediumType
            };
            Send(buffer);
        }

        /// <summary>
        /// Stops the medium, and encrypts every byte sent after it (the switch point the peer's
        /// reader decrypts from).
        /// </summary>
        internal void SendMediumStopThenEncrypt(MediumType mediumType)
        {
            // Passing true makes Send turn on encryption after writing this message, while still
            // holding the lock. The stop message itself is encrypted only if encryption was
            // already on.
            Send(new byte[] { (byte) Opcode.ASFMSG_MEDIUMSTOP, (byte) mediumType }, true);
        }


        //------------------------------------------------------------------
        // Sys
        //------------------------------------------------------------------
        /// <summary>
        /// 버젼  체크 요구
        /// </summary>
        /// <param name="versionList">버젼 리스트</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysReqVersionCheck(ushort[] versionList)
        {
            // Only the first two entries are sent, so the array needs at least two elements, or an
            // IndexOutOfRangeException is thrown. Any extra entries are ignored.
            byte[] buffer =
            {
                (byte) Opcode.ASFMSG_SYSTEM_CONTROL,
                (byte) SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_VERSIONCHECK,
                (byte) (versionList[0] >> 8),
                (byte) (versionList[0] & 0xFF),
                (byte) (versionList[1] >> 8),
                (byte) (versionList[1] & 0xFF)
            };
            Send(buffer);
        }

        /// <summary>
        /// 버젼  통지
        /// </summary>
        /// <param name="version">버젼 정보</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiVersion(ushort version)
        {
            byte[] buffer =
            {
                (byte) Opcode.ASFMSG_SYSTEM_CONTROL,
                (byte) SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VERSION,
                (byte) (version >> 8),
                (byte) (version & 0xFF)
            };
            Send(buffer);
        }

        /// <summary>
        /// 자사 권메・(Allowed Compatibility Protocols) 통지
        /// </summary>
        /// <param name="acp">권메 플래그</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiAcp(uint acp)
        {
            // The 32-bit flags are written high byte first, in four bytes after the subcode.
            byte[] buffer =
            {
                (byte) Opcode.ASFMSG_SYSTEM_CONTROL,
                (byte) SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ACP,
                (byte) (acp >> 24 & 0xFF),
                (byte) (acp >> 16 & 0xFF),
                (byte) (acp >> 8 & 0xFF),
                (byte) (acp & 0xFF)
            };
            Send(buffer);
        }

        /// <summary>
        /// 응용프로그램 요구
        /// </summary>
        /// <param name="application">대상 응용프로그램명</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysReqApplication(string application)
        {
            var appBytes = Endian.StringToBytesWithLength(application);

            var buffer = new byte[2 + appBytes.Length];

            buffer[0] = (byte) Opcode.ASFMSG_SYSTEM_CONTROL;
            buffer[1] = (byte) SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_APPLICATION;
            Array.Copy(appBytes, 0, buffer, 2, appBytes.Length);

            Send(buffer);
        }

        /// <summary>
        /// 유저 ID 통지
        /// </summary>
        /// <param name="userId">유저 ID</param>
        /// <param name="exeGuid">PrxyExec 식별 Guild</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiUserId(string userId, Guid exeGuid)
        {
            byte[] guidBytes = exeGuid.ToByteArray();
            byte[] userIDBytes = Endian.StringToBytesWithLength(userId);

            // Layout: 2 header bytes, the 16 GUID bytes at offset 2, then the length-prefixed user
            // ID at offset 18.
            byte[] buffer = new byte[2 + guidBytes.Length + userIDBytes.Length];
            buffer[0] = (byte) Opcode.ASFMSG_SYSTEM_CONTROL;
            buffer[1] = (byte) SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_USERID;
            Array.Copy(guidBytes, 0, buffer, 2, guidBytes.Length);
            Array.Copy(userIDBytes, 0, buffer, 2 + guidBytes.Length, userIDBytes.Length);

            Send(buffer);
        }

        /// <summary>
        /// 유저 ID 및 등록코드 통지(Reverse지원 army 사용)
        /// </summary>
        /// <param name="userId">유저ID</param>
        /// <param name="exeGuid">PrxyExec식별GUID</param>
        /// <param name="registGuid">서비스등록GUID</param>
        /// <param name="udid">UDID정보</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiUserIdEx(string userId, Guid exeGuid, Guid registGuid, string udid)
        {
            byte[] guidBytes = exeGuid.ToByteArray();
            byte[] registGuidBytes = registGuid.ToByteArray();
            byte[] userIDBytes = Endian.StringToBytesWithLength(userId);
            byte[] udidBytes = Endian.StringToBytesWithLength(udid);

            // The fields are copied in the order exe GUID (offset 2), register GUID (offset 18),
            // user ID (offset 34) and UDID (offset 34 plus the user ID byte count). This differs
            // from the order of the terms in the size sum.
            byte[] buffer = new byte[2 + guidBytes.Length + userIDBytes.Length + registGuidBytes.Length + udidBytes.Length];
            buffer[0] = (byte)Opcode.ASFMSG_SYSTEM_CONTROL;
            buffer[1] = (byte)SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_USERID_EX;
            Array.Copy(guidBytes, 0, buffer, 2, guidBytes.Length);
            Array.Copy(registGuidBytes, 0, buffer, 2 + guidBytes.Length, registGuidBytes.Length);
            Array.Copy(userIDBytes, 0, buffer, 2 + guidBytes.Length + registGuidBytes.Length, userIDBytes.Length);
            Array.Copy(udidBytes, 0, buffer, 2 + guidBytes.Length + registGuidBytes.Length + userIDBytes.Length, udidBytes.Length);


            Send(buffer);
        }

        /// <summary>
        /// 소~속 서버 CONNECT 요구
        /// </summary>
        /// <param name="itemName">CONNECT   대상(AppSink명|ExeName)</param>
        /// <param name="env">전송 정보</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysReqConnect(ItemNameType itemName, string env)
        {
            var envBytes = Endian.StringToBytesEndianWithLength(env);

            // Two header bytes, two bytes of item name, then the environment bytes from offset 4.
            var buffer = new byte[4 + envBytes.Length];

            buffer[0] = (byte) Opcode.ASFMSG_SYSTEM_CONTROL;
            buffer[1] = (byte) SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_CONNECT;

            // The item name is sent as its 16-bit value, high byte first.
            buffer[2] = (byte) ((ushort) itemName >> 8);
            buffer[3] = (byte) itemName;

            Array.Copy(envBytes, 0, buffer, 4, envBytes.Length);

            Send(buffer);
        }

        /// <summary>
        /// 역방향 접속 시작용 ID 요구
        /// </summary>
        /// <param name="appSinkName"> 역방향 접속 대상 AppSink명</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysReqRevConnectId(string appSinkName)
        {
            var app = Endian.StringToBytesEndianWithLength(appSinkName);

            var buffer = new byte[2 + app.Length];

            buffer[0] = (byte) Opcode.ASFMSG_SYSTEM_CONTROL;
            buffer[1] = (byte) SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_REVCONNID;

            Array.Copy(app, 0, buffer, 2, app.Length);

            Send(buffer);
        }

        /// <summary>
        /// AppSink 접속 통지
        /// </summary>
        /// <param name="appSinkName">AppSink명</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiAppSinkAttached(string appSinkName)
        {
            var app = Endian.StringToBytesEndianWithLength(appSinkName);

            var buffer = new byte[2 + app.Length];

            buffer[0] = (byte) Opcode.ASFMSG_SYSTEM_CONTROL;
            buffer[1] = (byte) SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_APPSINKATTACHED;

            Array.Copy(app, 0, buffer, 2, app.Length);

            Send(buffer);
        }

        /// <summary>
        /// 에러 코드 통지
        /// </summary>
        /// <param name="errorCode">에러 코드</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiErrorCode(int errorCode)
        {
            // The shifts are arithmetic on a signed int, but the mask keeps each byte correct. For
            // example, -1 is sent as FF FF FF FF.
            byte[] buffer =
            {
                (byte) Opcode.ASFMSG_SYSTEM_CONTROL,
                (byte) SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ERRORCODE,
                (byte) (errorCode >> 24 & 0xFF),
                (byte) (errorCode >> 16 & 0xFF),
                (byte) (errorCode >> 8 & 0xFF),
                (byte) (errorCode & 0xFF)
            };
            Send(buffer);
        }

        /// <summary>
        /// 암호화 요구
        /// </summary>
        /// <param name="isFront">암호화 플래그</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysReqEncryption(bool isFront)
        {
            // The flag fills a 4-byte field, high byte first, so true is 00 00 00 01 and false is
            // all zeros.
            byte[] buffer =
            {
                (byte) Opcode.ASFMSG_SYSTEM_CONTROL,
                (byte) SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_ENCRYPTION,
                0, 0, 0,
                (byte) (isFront ? 1 : 0)
            };

            Send(buffer);
        }

        /// <summary>
        /// 암호화 설정
        /// </summary>
        /// <param name="isFront">암호화 플래그</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysSetEncryption(bool isFront)
        {
            byte[] buffer =
            {
                (byte) Opcode.ASFMSG_SYSTEM_CONTROL,
                (byte) SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_SET_ENCRYPTION,
                0, 0, 0,
                (byte) (isFront ? 1 : 0)
            };
            Send(buffer);
        }

        /// <summary>
        /// 참조값 통지
        /// </summary>
        /// <param name="referenceValue">참조값</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiAppReferenceValue(string referenceValue)
        {
            var app = Endian.StringToBytesEndianWithLength(referenceValue);

            var buffer = new byte[2 + app.Length];

            buffer[0] = (byte) Opcode.ASFMSG_SYSTEM_CONTROL;
            buffer[1] = (byte) SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_APPREFERENCEVALUE;

            Array.Copy(app, 0, buffer, 2, app.Length);

            Send(buffer);
        }

        /// <summary>
        /// AppSink 지정 옵션 통지
        /// </summary>
        /// <param name="appOption">AppSink 옵션</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiAppOptions(APPOPTION[] appOption)
        {
            // An empty option array sends only the two header bytes. A null array throws at the
            // foreach.
            var sb = new List<byte> {(byte) Opcode.ASFMSG_SYSTEM_CONTROL, (byte) SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_APPOPTIONS};

            foreach (APPOPTION item in appOption)
            {
                // The ID goes through PadRightZero(16) before its ASCII conversion, so every
                // option's ID is built from a 16-wide value.
                byte[] idBytes = item.Id.PadRightZero(16).ToAsciiByteArray();
                byte[] varBytes = item.Var;
                byte[] valBytes = item.Val;
                // The one-byte flag is wrapped in an array so it gets the same length-prefixed
                // encoding as the other three fields.
                byte[] rtnBytes = new[] {item.Flags};

                sb.AddRange(Endian.StringToBytesWithLength(idBytes));
                sb.AddRange(Endian.StringToBytesWithLength(varBytes));
                sb.AddRange(Endian.StringToBytesWithLength(valBytes));
                sb.AddRange(Endian.StringToBytesWithLength(rtnBytes));
            }

            byte[] buffer = sb.ToArray();

            Send(buffer);
        }

        /// <summary>
        /// 메시지 표시 요구
        /// </summary>
        /// <param name="mediumType">매체 타입</param>
        /// <param name="forceValue">기록 강제값</param>
        /// <param name="oneMinutesForceValue">1분간 기록 강제값</param>
        /// <param name="message">메시지</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiShowMessage(MediumType mediumType, uint forceValue, ushort oneMinutesForceValue,
            string message)
        {
            // This notice uses the medium-control opcode and carries a medium type, unlike the
            // other Sys methods in this file.
            var sb = new List<byte>
            {
                (byte) Opcode.ASFMSG_MEDIUM_CONTROL,
                (byte) mediumType,
                (byte) MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_SHOWMESSAGE
            };

            // Convert force value
            sb.Add((byte) (forceValue >> 24 & 0xFF));
            sb.Add((byte) (forceValue >> 16 & 0xFF));
            sb.Add((byte) (forceValue >> 8 & 0xFF));
            sb.Add((byte) (forceValue & 0xFF));
            // The one-minute value is 16 bits, so it takes two bytes after the four bytes of
            // forceValue.
            sb.Add((byte) (oneMinutesForceValue >> 8));
            sb.Add((byte) (oneMinutesForceValue & 0xFF));
            sb.AddRange(Endian.StringToBytesWithLength(message));

            Send(sb.ToArray());
        }

        /// <summary>
        /// 버전 상세 통지
        /// </summary>
        /// <param name="version">전송 버전</param>
        /// <param name="virtualProtcol">가상 프로토콜</param>
        /// <param name="plugin_version">플러그인 지원 버전 송신 File</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiVersionDetail(ushort version, ushort virtualProtcol, ushort[] plugin_version)
        {
            // A null plugin list is treated as empty and sends just the 6 fixed bytes.
            int length = plugin_version?.Length ?? 0;
            // Each plugin version adds two bytes. For example, three versions give 6 + 3*2 = 12
            // bytes.
            int size = 6 + (length*2);
            byte[] versionDetail = new byte[size];

            versionDetail[0] = (byte) Opcode.ASFMSG_SYSTEM_CONTROL;
            versionDetail[1] = (byte) SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VERSIONDETAIL;
            versionDetail[2] = (byte) (version >> 8);
            versionDetail[3] = (byte) (version & 0xFF);
            versionDetail[4] = (byte) (virtualProtcol >> 8);
            versionDetail[5] = (byte) (virtualProtcol & 0xFF);

            if (length > 0)
            {
                for (int i = 0; i < length; ++i)
                {
                    // Plugin i fills bytes 6+2i and 7+2i. With two plugins, that is bytes 6-7 and
                    // then 8-9.
                    versionDetail[6 + (i*2)] = (byte) (plugin_version[i] >> 8);
                    versionDetail[7 + (i*2)] = (byte) (plugin_version[i] & 0xFF);
                }
            }

            Send(versionDetail);
        }

        /// <summary>
        /// TLS 요구
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysReqTLS()
        {
            // With no operands, Send frames this as the opcode, size 00 01, then the subcode.
            var buffer = new byte[]
            {
                (byte) Opcode.ASFMSG_SYSTEM_CONTROL
                , (byte) SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_TLS
            };

            Send(buffer);
        }

        /// <summary>
        /// The write happens synchronously inside Send, so the returned task is already complete.
        /// </summary>
        public Task SendSysFyiTLS()
        {
            Send(new byte[] { (byte) Opcode.ASFMSG_SYSTEM_CONTROL, (byte) SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_TLS });
            return Task.CompletedTask;
        }

        /// <summary>
        /// The keep-alive is written before returning, and a completed task stands in for an
        /// asynchronous result.
        /// </summary>
        public Task SendKeepAliveAsync()
        {
            Send(new byte[] { (byte) Opcode.ASFMSG_SYSTEM_CONTROL, (byte) SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_KEEPALIVE });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Data of the started medium, in data messages of at most ASFMSG_DATA_MAX bytes.
        /// </summary>
        public Task SendDataAsync(byte[] outBuf, int offset, int count)
        {
            // The data is split into chunks of at most ASFMSG_DATA_MAX bytes. For example, a count
            // of 2*ASFMSG_DATA_MAX+5 becomes three messages, of ASFMSG_DATA_MAX, ASFMSG_DATA_MAX
            // and 5 bytes. A count of zero sends nothing.
            for (int n; count > 0; offset += n, count -= n)
            {
                n = Math.Min(count, (int) Opcode.ASFMSG_DATA_MAX);
                byte[] message = new byte[1 + n];
                // The chunk length itself is the first byte. When it lies in the data opcode
                // range, Send writes the message without a size prefix.
                message[0] = (byte) n;
                Array.Copy(outBuf, offset, message, 1, n);
                Send(message);
            }
            return Task.CompletedTask;
        }

        public Task FlushAsync()
        {
            // With no stream set yet, there is nothing to flush and a completed task is returned.
            return transportStream?.FlushAsync() ?? Task.CompletedTask;
        }

        /// <summary>
        /// Inet v6 정보 통지
        /// </summary>
        /// <param name="endUserIp"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiEnduserClientAddr(string endUserIp)
        {
            // The address string is copied in length-prefixed form after the two header bytes.
            var enduserIpBytes = Endian.StringToBytesWithLength(endUserIp);

            var buffer = new byte[2 + enduserIpBytes.Length];

            buffer[0] = (byte) Opcode.ASFMSG_SYSTEM_CONTROL;
            buffer[1] = (byte) SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ENDUSER_CLIENTADDR;

            Array.Copy(enduserIpBytes, 0, buffer, 2, enduserIpBytes.Length);

            Send(buffer);
        }

        /// <summary>
        /// Used by Send once encryption is on, so it must be set before EnableEncryption or an
        /// encrypt-after send.
        /// </summary>
        public ICryptoV6 Cryptography { [MethodImpl(MethodImplOptions.NoInlining)] private set; [MethodImpl(MethodImplOptions.NoInlining)] get; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCryptography(ICryptoV6 cryptography)
        {
            Cryptography = cryptography;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnableEncryption()
        {
            // Takes effect from the next Send call. The flag is set without taking the send
            // semaphore.
            this.needEncryption = true;
        }


        /// <summary>
        /// Callers must hold syncSend. It writes the whole range and then flushes when the stream
        /// is not SSL.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendWithoutLock(byte[] data, int offset, int count)
        {
            this.Log.WriteDebug("[Stream WRITE] ==> :" + data.Length );

            transportStream.Write(data, offset, count);
            if (needFlush) transportStream.Flush();
        }

        /// <summary>
        /// Sends one message: its opcode and then, unless it is data, time or tick, the 16-bit
        /// size of the rest (see the framing in AsfDataReader.cs).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void Send(byte[] data, bool encryptAfter = false)
        {
            // A closing connection drops the message silently, before any framing or locking.
            if (isClosing != null && isClosing())
                return;

            // Data, time and tick messages go out as built. Every other opcode gets a 16-bit size
            // of the bytes that follow it.
            byte op = data[0];
            if (op != (byte) Opcode.ASFMSG_TIME && op != (byte) Opcode.ASFMSG_TICK && (op < (byte) Opcode.ASFMSG_DATA_MIN || op > (byte) Opcode.ASFMSG_DATA_MAX))
            {
                // For example, the 2-byte message [op, medium] becomes the 4 bytes op, 0x00, 0x01,
                // medium. The size counts everything after the opcode.
                byte[] framed = new byte[data.Length + 2];
                framed[0] = op;
                framed[1] = (byte) ((data.Length - 1) >> 8);
                framed[2] = (byte) ((data.Length - 1) & 0xFF);
                Array.Copy(data, 1, framed, 3, data.Length - 1);
                data = framed;
            }

            try
            {
                // Framing is done before the wait. Only the choice to encrypt, the write and the
                // flag update are serialised.
                syncSend.Wait();
                {
                    if(!needEncryption)
                    {
                        SendWithoutLock(data, 0, data.Length);
                    }
                    else
                    {                     
                        // The whole framed message, header included, is encrypted into a buffer of
                        // the same length, and that buffer is what gets written.
                        var encryptionData = new byte[data.Length];
                        Cryptography.Encrypt(data, 0, data.Length, encryptionData, 0);
                        SendWithoutLock(encryptionData, 0, encryptionData.Length);
                    }
                    // Set after the write, so a message that turns encryption on is itself sent in
                    // the old mode and every later message is encrypted.
                    needEncryption |= encryptAfter;
                }
            }
            finally
            {         
                // Released even when the write or the encryption throws, so later sends are not
                // blocked.
                syncSend.Release();
            }
        }

        /// <summary>
        /// The logger is created on first use and then reused.
        /// </summary>
        private InstanceLogger Log
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return instanceLogger ?? (instanceLogger = new InstanceLogger(Proxy.Debug.Log, this)); }
        }

        private ICryptoV6 co;
        private Stream transportStream;
        private Stream transportStreamBeforeUpgrade;
        /// <summary>
        /// Once true, it is never cleared by the code here.
        /// </summary>
        private bool needEncryption;
        private bool needFlush;
        private bool encrypt;
        private SemaphoreSlim syncSend;
        /// <summary>
        /// Checked on each Send; when it returns true the message is dropped.
        /// </summary>
        private Func<bool> isClosing;
        private InstanceLogger instanceLogger;
    }
}
