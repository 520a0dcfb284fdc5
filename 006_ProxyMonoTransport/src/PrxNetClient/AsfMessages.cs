using System;
using System.Runtime.InteropServices;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public delegate void AsfEventHandler<T>(object sender, T e);

    namespace Asf
    {
        // ASF message types that IWireProtocol.v2.cs uses and does not hold.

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
    }
}
