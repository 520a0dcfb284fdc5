// Part of the gateway stand-in (see Program.cs): the viewer's end of a session connection, the one
// a host opens for a session the gateway asked for (RequestReverseConnect "cMP4" -> "rev-cMP4").
using System;
using System.IO;
using System.Threading.Tasks;
using Proxy.Mono.Common.MediaDataStream;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace Gateway
{
    /// <summary>
    /// The viewer's end of the session's mediums (HostRpcServer's cMP4 mapping: the host reads
    /// MEDIUM_MOBILEHOSTMEDIA_CLIENT and writes MEDIUM_MOBILEHOSTMEDIA_SERVER, version 3). Start
    /// asks the host for its medium and starts this end's; the host's media packets are read and
    /// printed, and raised as the gateway's SessionMedia.
    /// </summary>
    internal sealed class SessionViewer : IAsfMediumHandlerIncoming, IAsfMediumHandlerOutgoing
    {
        private const ushort Version = 3;

        private readonly RunningGateway gateway;
        private readonly GatewayConnection connection;
        private readonly RingBufferStream incoming = new RingBufferStream();
        private IAsfDataWriter writer;

        public SessionViewer(RunningGateway gateway, GatewayConnection connection)
        {
            this.gateway = gateway;
            this.connection = connection;
        }

        public MediumType IncomingMediumId => MediumType.MEDIUM_MOBILEHOSTMEDIA_SERVER;

        public MediumType OutgoingMediumId => MediumType.MEDIUM_MOBILEHOSTMEDIA_CLIENT;

        /// <summary>Attaches: requests the host's medium at version 3, starts this end's and reads until the session ends.</summary>
        public void Start()
        {
            writer.SendMediumControlReqStart(IncomingMediumId, Version);
            writer.SendMediumStart(OutgoingMediumId);
            _ = Task.Run(Read);
        }

        /// <summary>The connection ended: the reader takes what is left, then ends.</summary>
        public void Stop() => incoming.CancelCurrentOperations();

        private async Task Read()
        {
            long frames = 0, bytes = 0;
            string size = "?x?";
            try {
                for (byte[] head = new byte[MediaPacket.HeaderSize]; await Fill(head); ) {
                    byte[] packet = new byte[MediaPacket.HeaderSize + MediaPacket.GetPacketSizeFromHeader(head, 0, head.Length)];
                    head.CopyTo(packet, 0);
                    if (!await Fill(new Memory<byte>(packet, head.Length, packet.Length - head.Length)))
                        break;
                    MediaPacket media = MediaPacket.Parse(new MemoryStream(packet), Version);
                    if (media is PacketVideoDescriptor d) {
                        size = d.Width + "x" + d.Height;
                        gateway.Print("session {0}: video {1} {2} {3} fps", connection.Application, size, d.CodecId, d.FrameRate);
                    }
                    foreach (PacketVideoData data in media is PacketVideoDataBatch batch ? batch.Packets : media is PacketVideoData one ? new[] { one } : new PacketVideoData[0]) {
                        if ((data.Flags & PacketVideoData.MediaFlags.CodecConfig) != 0)
                            continue;
                        frames++;
                        bytes += data.Data.Count;
                        if ((data.Flags & PacketVideoData.MediaFlags.KeyFrame) != 0)
                            gateway.Print("session {0}: video {1} key frame", connection.Application, size);
                    }
                    gateway.OnSessionMedia(connection, media);
                }
            }
            catch (Exception e) {
                gateway.Print("session {0}: {1}", connection.Application, e.Message);
            }
            gateway.Print("session {0} ended: {1} frames, {2} bytes", connection.Application, frames, bytes);
        }

        // Reads the whole buffer; false when the session ended first.
        private async Task<bool> Fill(Memory<byte> buffer)
        {
            for (int done = 0, n; done < buffer.Length; done += n)
                if ((n = await incoming.ReadAsync(buffer.Slice(done))) == 0)
                    return false;
            return true;
        }

        public void InitIncoming(IAsfDataWriter asfOutgoingProcessor) => writer = asfOutgoingProcessor;

        public void OnStartIncoming() { }

        public void OnStopIncoming() { }

        public Task ProcessData(byte[] buf, int offset, int count)
        {
            incoming.Write(buf, offset, count);
            return Task.CompletedTask;
        }

        public void ProcessMediumControlSetCompression(ASF_PAYLOAD_SET_COMPRESSION msg) { }

        public void ProcessMediumControlFyiActualProtocol(ASF_MED_FYI_ACTUAL_PROTOCOL msg) { }

        // The viewer sends nothing on its medium.
        public void OnStartOutgoing(IAsfDataWriter asfOutgoingProcessor, int version) { }

        public void OnRequestStopOutgoing() => writer.SendMediumStop(OutgoingMediumId);

        public Stream GetOutgoingStream() => Stream.Null;
    }
}
