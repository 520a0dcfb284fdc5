using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.Websockets
{
    /// <summary>
    /// A byte stream carried by a websocket: each write goes out as one binary message, reads
    /// return the bytes of the received messages in order, and 0 once the peer closed.
    /// </summary>
    public class WebsocketConnection : Stream
    {
        /// <summary>
        /// a byte stream carried by a websocket
        /// </summary>
        /// <param name="webSocket">the open websocket</param>
        public WebsocketConnection(WebSocket webSocket)
        {
            WebSocket = webSocket;
        }

        /// <summary>
        /// the websocket
        /// </summary>
        public WebSocket WebSocket { get; private set; }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            while (WebSocket.State == WebSocketState.Open || WebSocket.State == WebSocketState.CloseSent)
            {
                WebSocketReceiveResult result;
                try {
                    result = await WebSocket.ReceiveAsync(new ArraySegment<byte>(buffer, offset, count), cancellationToken);
                } catch (WebSocketException e) when (e.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely) {
                    return 0;   // the peer's connection ended without a close message
                }
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (WebSocket.State == WebSocketState.CloseReceived)
                        await WebSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken);
                    return 0;
                }
                if (result.Count > 0 || count == 0)
                    return result.Count;
            }
            return 0;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            WriteAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            try {
                await WebSocket.SendAsync(new ArraySegment<byte>(buffer, offset, count), WebSocketMessageType.Binary, true, cancellationToken);
            } catch (WebSocketException e) {
                throw new IOException(e.Message, e);    // as a network stream does once the connection ended
            }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                WebSocket.Dispose();
            base.Dispose(disposing);
        }
    }
}
