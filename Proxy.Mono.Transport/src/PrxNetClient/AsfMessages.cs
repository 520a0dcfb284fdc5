using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public delegate void AsfEventHandler<T>(object sender, T e);

    namespace Asf
    {
        // ASF message types that IWireProtocol.v2.cs uses and does not hold. Fields are in wire
        // order (see the framing at the top of AsfDataReader.cs); AsfCodec reads and writes them.

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ASF_SYSTEM_CONTROL
        {
            public Opcode opcode;
            public SYSTEM_CONTROL_SUBCODE subcode;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ASF_MEDIUM_CONTROL
        {
            public Opcode opcode;
            public MediumType medium;
            public MEDIUM_CONTROL_SUBCODE subcode;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ASF_FYI_APPOPTIONS
        {
            public ASF_SYSTEM_CONTROL sysctl;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 240)]
            public Byte[] rawData;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ASF_PAYLOAD_SET_COMPRESSION
        {
            public ASF_MEDIUM_CONTROL medctl;
            public CompressionType compressionType;
            public Int32 compressionLevelOrMaximumModifier;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ASF_MED_FYI_ACTUAL_PROTOCOL
        {
            public ASF_MEDIUM_CONTROL medctl;
            public UInt16 actualProtocol;
        }

        public struct APPOPTION
        {
            public string Id;
            public byte[] Var;
            public byte[] Val;
            public byte Flags;
        }

        public struct ASF_FYI_ACP
        {
            public ASF_SYSTEM_CONTROL sysctl;
            public UInt32 AcceptResult;
            public UInt32 PeerConnectionInfo;
        }

        public struct ASF_FYI_APPSINKATTACHED
        {
            public ASF_SYSTEM_CONTROL sysctl;
            public String PeerConnectionId;
            public UInt32 state;
            public Guid WorkstationId;
            public Guid ProcessId;
            public String ProgramName;
            public String UserName;
            public UInt32 ANSICodepage;
            public UInt32 ActiveNumberOfUsers;
            public String RemoteIpAddress;
            public Int32 ZlibCompressionLevel;
            public Int32 UseTubeSafe;
            public Int32 TubeSafeMaxResends;
            public Int32 TubeSafeMaxQueueSize;
            public String ControlId;
        }

        public struct ASF_FYI_ERRORCODE
        {
            public ASF_SYSTEM_CONTROL sysctl;
            public UInt32 ErrorCode;
        }

        public struct ASF_FYI_TRIALINFORMATION
        {
            public ASF_SYSTEM_CONTROL sysctl;
            public DateTime ExpirationDate;
            public Int32 Days;
        }

        public struct ASF_FYI_USER_ID
        {
            public ASF_SYSTEM_CONTROL sysctl;
            public Guid AccessProfileId;
            public String UserLogin;
        }

        public struct ASF_FYI_USER_ID_EX
        {
            public ASF_SYSTEM_CONTROL sysctl;
            public Guid WorkstationId;
            public Guid ProcessId;
            public String UserName;
            public String ProgramName;
            public UInt32 ANSICodePage;
            public String RemoteAddr;
        }

        public struct ASF_FYI_VERSION
        {
            public ASF_SYSTEM_CONTROL sysctl;
            public UInt16 AsfMajor;
            public UInt16 AsfMinor;
            public UInt16 ProtocolVersion;
            public UInt16 ProductId;
            public UInt32 InstanceId;
            public UInt16 ClientVersionMajor;
            public UInt16 ClientVersionMinor;
            public UInt32 Branding;
        }

        public struct ASF_FYI_VERSIONDETAIL
        {
            public ASF_SYSTEM_CONTROL sysctl;
            public UInt16 AsfMajor;
            public UInt16 AsfMinor;
            public UInt16[] InteroperabilityIds;
        }

        public struct ASF_FYI_VIEWER_ENTERED_JOINT_I64
        {
            public ASF_SYSTEM_CONTROL sysctl;
            public Int64 id;
            public Int32 countForId;
            public Guid WorkstationId;
            public Guid ProcessId;
            public String ProgramName;
            public String UserName;
            public String RemoteExternalAddr;
            public String RemoteInternalAddr;
        }

        public struct ASF_FYI_VIEWER_ENTERED_JOINT_GUID
        {
            public ASF_SYSTEM_CONTROL sysctl;
            public Guid id;
            public Int32 countForId;
            public Guid WorkstationId;
            public Guid ProcessId;
            public String ProgramName;
            public String UserName;
            public String RemoteExternalAddr;
            public String RemoteInternalAddr;
        }

        public struct ASF_MEDIUM_START
        {
            public Opcode opcode;
            public MediumType MediumType;
            public UInt16 Type;
        }

        public struct ASF_MEDIUM_STOP
        {
            public Opcode opcode;
            public MediumType MediumType;
        }

        public struct ASF_MEDIUM_CHANGE
        {
            public Opcode opcode;
            public MediumType MediumType;
        }

        public struct ASF_MEDIUM_REQ_START
        {
            public ASF_MEDIUM_CONTROL medctl;
            public UInt16 ProtocolVersion;
            public MediumType MediumType => medctl.medium;
        }

        public struct ASF_MEDIUM_REQ_STOP
        {
            public ASF_MEDIUM_CONTROL medctl;
        }

        public struct ASF_MED_FYI_CONTROLID_GUID
        {
            public ASF_MEDIUM_CONTROL medctl;
            public Guid Id;
        }

        public struct ASF_MED_FYI_SHOWMESSAGE
        {
            public ASF_MEDIUM_CONTROL medctl;
            public UInt32 Type;
            public UInt16 Character;
            public String Message;
        }

        public struct ASF_REQ_APPLICATION
        {
            public ASF_SYSTEM_CONTROL sysctl;
            public String ApplicationName;
        }

        public struct ASF_REQ_CALLABLE
        {
            public ASF_SYSTEM_CONTROL sysctl;
            public String ConnectId;
        }

        public struct ASF_REQ_PAUSETIME
        {
            public ASF_SYSTEM_CONTROL sysctl;
            public Int32 Flags;
            public Byte TextAttributes;
            public Byte WhitespaceAttributes;
            public Int64 PauseID;
            public String Message;
        }

        public struct ASF_REQ_VERSION_CHECK_WITH_STORAGE
        {
            public ASF_SYSTEM_CONTROL sysctl;
            public UInt16 MinMajorVersion;
            public UInt16 MaxMajorVersion;
            public String ApplicationName;
            public String AppReference;
        }

        public struct ASF_SET_OR_REQ_ENCRYPTION
        {
            public ASF_SYSTEM_CONTROL sysctl;
            public UInt32 EncryptionType;
            public Int32 VncAuthHash;
        }

        /// <summary>
        /// Reads and writes the ASF message types field by field in declaration order: integers
        /// and enums big-endian in their size, Guid as its 16 bytes (ToByteArray), DateTime as its
        /// 64-bit binary form, string as a 16-bit length and UTF-8 bytes, and an array (always the
        /// last field) as the rest of the message. Fields missing at the end of a message read as
        /// their defaults.
        /// </summary>
        public static class AsfCodec
        {
            private static readonly Dictionary<Type, (Opcode op, byte sub)> Headers = new Dictionary<Type, (Opcode, byte)>
            {
                { typeof(ASF_TICK), (Opcode.ASFMSG_TICK, 0) },
                { typeof(ASF_TIME), (Opcode.ASFMSG_TIME, 0) },
                { typeof(ASF_MEDIUM_START), (Opcode.ASFMSG_MEDIUMSTART, 0) },
                { typeof(ASF_MEDIUM_CHANGE), (Opcode.ASFMSG_MEDIUMCHANGE, 0) },
                { typeof(ASF_MEDIUM_STOP), (Opcode.ASFMSG_MEDIUMSTOP, 0) },
                { typeof(ASF_REQ_VERSION_CHECK_WITH_STORAGE), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_VERSIONCHECK) },
                { typeof(ASF_FYI_USER_ID), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_USERID) },
                { typeof(ASF_SET_OR_REQ_ENCRYPTION), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_ENCRYPTION) },
                { typeof(ASF_FYI_APPSINKATTACHED), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_APPSINKATTACHED) },
                { typeof(ASF_REQ_APPLICATION), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_APPLICATION) },
                { typeof(ASF_REQ_CALLABLE), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_REVCONNID) },
                { typeof(ASF_REQ_PAUSETIME), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_PAUSETIME) },
                { typeof(ASF_REQ_RESUMETIME), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_RESUMETIME) },
                { typeof(ASF_FYI_USER_ID_EX), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_USERID_EX) },
                { typeof(ASF_FYI_VERSION), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VERSION) },
                { typeof(ASF_FYI_ACTIVEID_I64), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ACTIVEID_I64) },
                { typeof(ASF_FYI_SESSIONLENGTH), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_SESSIONLENGTH) },
                { typeof(ASF_FYI_ERRORCODE), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ERRORCODE) },
                { typeof(ASF_FYI_VERSIONDETAIL), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VERSIONDETAIL) },
                { typeof(ASF_FYI_ACP), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ACP) },
                { typeof(ASF_FYI_APPLICATIONS), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_APPLICATIONS) },
                { typeof(ASF_FYI_TRIALINFORMATION), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_TRIALINFORMATION) },
                { typeof(ASF_FYI_CONNECTPROGRESS), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_CONNECTPROGRESS) },
                { typeof(ASF_FYI_NONFATALERROR), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_NONFATALERROR) },
                { typeof(ASF_FYI_ACTIVEID_GUID), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ACTIVEID_GUID) },
                { typeof(ASF_SYS_REQ_APPOPTIONS), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_APPOPTIONS) },
                { typeof(ASF_FYI_APPOPTIONS), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_APPOPTIONS) },
                { typeof(ASF_FYI_VIEWER_ENTERED_JOINT_I64), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VIEWER_ENTERED_JOINT_I64) },
                { typeof(ASF_FYI_VIEWER_ENTERED_JOINT_GUID), Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VIEWER_ENTERED_JOINT_GUID) },
                { typeof(ASF_MEDIUM_REQ_START), Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_START) },
                { typeof(ASF_MEDIUM_REQ_STOP), Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_STOP) },
                { typeof(ASF_PAYLOAD_SET_COMPRESSION), Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_SET_COMPRESSION) },
                { typeof(ASF_MED_FYI_ACTUAL_PROTOCOL), Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_ACTUAL_PROTOCOL) },
                { typeof(ASF_MED_FYI_SHOWMESSAGE), Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_SHOWMESSAGE) },
                { typeof(ASF_MED_RESTRICT_RIGHTS), Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_RESTRICT_RIGHTS) },
                { typeof(ASF_MED_REQ_AUTOCHECKPOINT), Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_AUTOCHECKPOINT) },
                { typeof(ASF_MED_REQ_COMMAND), Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_COMMAND) },
                { typeof(ASF_MED_FYI_SCREENCOMPLETE), Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_SCREENCOMPLETE) },
                { typeof(ASF_MED_REQ_SCREENPARAMETERS), Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_SCREENPARAMETERS) },
                { typeof(ASF_MED_FYI_ACTUALSCREENPARAMETERS), Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_ACTUALSCREENPARAMETERS) },
                { typeof(ASF_MED_FYI_METADATA), Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_METADATA) },
                { typeof(ASF_MED_FYI_SCREENRESOLUTION), Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_SCREENRESOLUTION) },
                { typeof(ASF_MED_FYI_CONTROLID_I64), Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_CONTROLID_I64) },
                { typeof(ASF_MED_FYI_CONTROLID_GUID), Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_CONTROLID_GUID) },
            };

            private static (Opcode, byte) Sys(SYSTEM_CONTROL_SUBCODE s) => (Opcode.ASFMSG_SYSTEM_CONTROL, (byte)s);
            private static (Opcode, byte) Med(MEDIUM_CONTROL_SUBCODE s) => (Opcode.ASFMSG_MEDIUM_CONTROL, (byte)s);

            /// <summary>The message with its opcode and subcode (from its type) in front.</summary>
            public static byte[] Encode(object message)
            {
                var stream = new MemoryStream();
                Write(stream, message);
                byte[] bytes = stream.ToArray();
                if (Headers.TryGetValue(message.GetType(), out var header)) {
                    bytes[0] = (byte)header.op;
                    if (header.op == Opcode.ASFMSG_SYSTEM_CONTROL || header.op == Opcode.ASFMSG_MEDIUM_CONTROL)
                        bytes[header.op == Opcode.ASFMSG_SYSTEM_CONTROL ? 1 : 2] = header.sub;
                }
                return bytes;
            }

            public static T Decode<T>(byte[] message)
            {
                int pos = 0;
                return (T)Read(typeof(T), message, ref pos);
            }

            public static byte[] StringBytes(byte[] text)
            {
                byte[] bytes = new byte[2 + (text?.Length ?? 0)];
                BinaryPrimitives.WriteUInt16BigEndian(bytes, (ushort)(bytes.Length - 2));
                text?.CopyTo(bytes, 2);
                return bytes;
            }

            private static IEnumerable<FieldInfo> Fields(Type t) =>
                t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(f => f.MetadataToken);

            private static int Size(Type t)
            {
                switch (Type.GetTypeCode(t)) {
                    case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Boolean: return 1;
                    case TypeCode.Int16: case TypeCode.UInt16: return 2;
                    case TypeCode.Int32: case TypeCode.UInt32: return 4;
                    case TypeCode.Int64: case TypeCode.UInt64: return 8;
                    default: return 0;
                }
            }

            private static void Write(Stream s, object value)
            {
                switch (value) {
                    case null: break;
                    case string text: s.Write(StringBytes(Encoding.UTF8.GetBytes(text))); break;
                    case Guid guid: s.Write(guid.ToByteArray()); break;
                    case DateTime time: Write(s, time.ToBinary()); break;
                    case Array array: foreach (object item in array) Write(s, item); break;
                    default:
                        int size = Size(value.GetType());
                        if (size == 0) {
                            foreach (FieldInfo field in Fields(value.GetType()))
                                Write(s, field.GetValue(value) ?? (field.FieldType == typeof(string) ? "" : null));
                            break;
                        }
                        ulong raw = value is bool b ? (b ? 1UL : 0UL) : value is ulong u ? u : unchecked((ulong)Convert.ToInt64(value));
                        for (int i = size - 1; i >= 0; i--)
                            s.WriteByte((byte)(raw >> (8 * i)));
                        break;
                }
            }

            private static object Read(Type t, byte[] m, ref int pos)
            {
                if (t == typeof(string)) {
                    if (pos + 2 > m.Length) return null;
                    int length = Math.Min(BinaryPrimitives.ReadUInt16BigEndian(m.AsSpan(pos)), m.Length - pos - 2);
                    string text = Encoding.UTF8.GetString(m, pos + 2, length);
                    pos += 2 + length;
                    return text;
                }
                if (t == typeof(Guid)) {
                    if (pos + 16 > m.Length) return Guid.Empty;
                    pos += 16;
                    return new Guid(m.AsSpan(pos - 16, 16));
                }
                if (t == typeof(DateTime))
                    return DateTime.FromBinary((long)Read(typeof(long), m, ref pos));
                if (t.IsArray) {
                    var items = new List<object>();
                    while (pos < m.Length)
                        items.Add(Read(t.GetElementType(), m, ref pos));
                    Array array = Array.CreateInstance(t.GetElementType(), items.Count);
                    for (int i = 0; i < items.Count; i++)
                        array.SetValue(items[i], i);
                    return array;
                }
                int size = Size(t);
                if (size == 0) {
                    object value = Activator.CreateInstance(t);
                    foreach (FieldInfo field in Fields(t))
                        field.SetValue(value, Read(field.FieldType, m, ref pos));
                    return value;
                }
                ulong raw = 0;
                for (int i = 0; i < size; i++)
                    raw = (raw << 8) | (pos < m.Length ? m[pos++] : 0UL);
                Type plain = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                object number;
                switch (Type.GetTypeCode(plain)) {
                    case TypeCode.Boolean: number = raw != 0; break;
                    case TypeCode.Byte: number = (byte)raw; break;
                    case TypeCode.SByte: number = unchecked((sbyte)raw); break;
                    case TypeCode.Int16: number = unchecked((short)raw); break;
                    case TypeCode.UInt16: number = (ushort)raw; break;
                    case TypeCode.Int32: number = unchecked((int)raw); break;
                    case TypeCode.UInt32: number = (uint)raw; break;
                    case TypeCode.Int64: number = unchecked((long)raw); break;
                    default: number = raw; break;
                }
                return t.IsEnum ? Enum.ToObject(t, number) : number;
            }
        }
    }
}
