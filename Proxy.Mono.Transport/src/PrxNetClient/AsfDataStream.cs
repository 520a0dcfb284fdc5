using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace Proxy.Mono.Transport.PrxNetClient
{
    /// <summary>
    /// The write side of an outgoing medium: what is written goes out as the medium's data
    /// messages through the connection's IAsfDataWriter.
    /// </summary>
    public sealed class AsfDataStream : Stream
    {
        private readonly IAsfDataWriter writer;

        public AsfDataStream(IAsfDataWriter writer, MediumType mediumType, int protocolVersion)
        {
            this.writer = writer;
            MediumType = mediumType;
            ProtocolVersion = protocolVersion;
        }

        public MediumType MediumType { get; }

        public int ProtocolVersion { get; }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count) => writer.SendDataAsync(buffer, offset, count).GetAwaiter().GetResult();

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => writer.SendDataAsync(buffer, offset, count);

        public override void Flush() => writer.FlushAsync().GetAwaiter().GetResult();

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
