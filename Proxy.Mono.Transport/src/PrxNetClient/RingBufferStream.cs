/*
 * Serves as a growable byte pipe between a writer and a reader. Write appends under thisLock,
 * doubling the ring when it is full. ReadAsync takes whatever is present, or waits for a write,
 * for the end of the stream or for the read timeout; Read blocks on ReadAsync.
 * dataWrittenEventAsync stays set while data remains and bufferIsEmptyEvent while the ring is
 * empty, which is what Flush(timeout) waits on. CancelCurrentOperations ends the stream for
 * readers.
 */
using System;
using System.Runtime.CompilerServices;
using Nito.AsyncEx;
using Proxy.Mono.Utility.PrxLog;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace Proxy.Mono.Transport.PrxNetClient
{
	/// <summary>
	/// Буфер, подстроенный под ASF-сообщения.
	/// Особенность: асинхронное чтение.
	/// </summary>
	public sealed class RingBufferStream : Stream
	{
		private int ringCapacity;
		private byte[] ring;
		/// <summary>
		/// Bytes held. rpos is the next byte to read and wpos the next free slot, so wpos always
		/// equals (rpos + currentSize) % ringCapacity. All three change only under thisLock.
		/// </summary>
		private int currentSize;
		private int rpos;
		private int wpos;
		private long streamReadPosition;
		private int readTimeout;
		private object thisLock;
		private AsyncManualResetEvent dataWrittenEventAsync;
		private AsyncManualResetEvent dataReadEventAsync;
		private AsyncManualResetEvent bufferIsEmptyEventAsync;
		private AsyncManualResetEvent cancellationEventAsync;
		private AutoResetEvent dataWrittenEvent;
		private AutoResetEvent dataReadEvent;
		private ManualResetEvent bufferIsEmptyEvent;
		private EventWaitHandle cancellationEvent;
		private SendRateControl sendRateControl;
		private InstanceLogger instanceLogger;

		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="capacity">Изначальный размер кольцевого буфера.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public RingBufferStream(Int32 capacity = 4096)
		{
			// At least 1, so the modulo on positions never divides by zero and doubling always
			// enlarges the ring.
			ringCapacity = Math.Max(capacity, 1);
			ring = new byte[ringCapacity];
			readTimeout = Timeout.Infinite;
			thisLock = new object();
			dataWrittenEventAsync = new AsyncManualResetEvent();
			cancellationEventAsync = new AsyncManualResetEvent();
			// Starts signalled because the ring starts empty, so Flush(timeout) returns at once
			// before any write.
			bufferIsEmptyEvent = new ManualResetEvent(true);
		}

		public sealed override Boolean CanRead { [MethodImpl(MethodImplOptions.NoInlining)] get => true; }

		public sealed override Boolean CanSeek { [MethodImpl(MethodImplOptions.NoInlining)] get => false; }

		public sealed override Boolean CanWrite { [MethodImpl(MethodImplOptions.NoInlining)] get => true; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public sealed override void Flush()
		{
		}

		/// <summary>
		/// Waits until the reader has taken everything written, or the timeout passes.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Flush(Int32 millisecondsTimeout)
		{
			bufferIsEmptyEvent.WaitOne(millisecondsTimeout);
		}

		public sealed override Int64 Length { [MethodImpl(MethodImplOptions.NoInlining)] get { lock (thisLock) return currentSize; } }

		public sealed override Int64 Position { get => streamReadPosition; [MethodImpl(MethodImplOptions.NoInlining)] set => throw new NotSupportedException(); }

		public sealed override Int32 ReadTimeout { get => readTimeout; [MethodImpl(MethodImplOptions.NoInlining)] set => readTimeout = value; }

		/// <summary>
		/// Adds the bytes for the reader, growing the ring as needed.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public sealed override void Write(Byte[] buffer, Int32 offset, Int32 count)
		{
			lock (thisLock) {
				// Growth trace: capacity 8, rpos 6, 4 bytes held in slots 6, 7, 0 and 1, writing
				// 6. Since 10 > 8, the new ring gets max(16, 10) = 16 slots. first = min(4, 8 - 6)
				// = 2 bytes come from slots 6-7 and the other 2 from slots 0-1, leaving rpos 0 and
				// wpos 4.
				if (currentSize + count > ringCapacity) {
					byte[] larger = new byte[Math.Max(ringCapacity * 2, currentSize + count)];
					int first = Math.Min(currentSize, ringCapacity - rpos);
					Array.Copy(ring, rpos, larger, 0, first);
					Array.Copy(ring, 0, larger, first, currentSize - first);
					ring = larger;
					ringCapacity = larger.Length;
					rpos = 0;
					wpos = currentSize;
				}
				// Copies in at most two pieces, splitting where the write reaches the end of the
				// array and wrapping wpos to 0.
				for (int done = 0, n; done < count; done += n, wpos = (wpos + n) % ringCapacity) {
					n = Math.Min(count - done, ringCapacity - wpos);
					Array.Copy(buffer, offset + done, ring, wpos, n);
				}
				currentSize += count;
				// An empty write leaves both events alone, so it wakes no reader.
				if (count > 0) {
					bufferIsEmptyEvent.Reset();
					dataWrittenEventAsync.Set();
				}
			}
		}

		/// <summary>
		/// Waits for data and takes what there is (up to count); 0 once the stream is cancelled
		/// and empty.
		/// </summary>
		public sealed override async Task<int> ReadAsync(Byte[] buffer, Int32 offset, Int32 count, CancellationToken cancellationToken)
		{
			for (;;) {
				cancellationToken.ThrowIfCancellationRequested();
				lock (thisLock) {
					// Returns as soon as any data exists, even less than count. After
					// CancelCurrentOperations an empty ring returns 0, the usual Stream
					// end-of-stream value.
					if (currentSize > 0 || cancellationEventAsync.IsSet) {
						int taken = 0;
						// Read trace: capacity 16, rpos 14, 5 bytes held, count 10. First n =
						// min(10, 5, 2) = 2, reaching the array end, and rpos wraps to 0. Then n =
						// min(8, 3, 16) = 3, so 5 bytes are returned.
						for (int n; taken < count && currentSize > 0; taken += n, currentSize -= n, rpos = (rpos + n) % ringCapacity) {
							n = Math.Min(Math.Min(count - taken, currentSize), ringCapacity - rpos);
							Array.Copy(ring, rpos, buffer, offset + taken, n);
						}
						streamReadPosition += taken;
						// Once the ring is drained, the written event is reset so later reads
						// wait, and Flush(timeout) is released.
						if (currentSize == 0) {
							dataWrittenEventAsync.Reset();
							bufferIsEmptyEvent.Set();
						}
						return taken;
					}
				}
				Task written = dataWrittenEventAsync.WaitAsync(cancellationToken);
				// Waits outside the lock for a write, for the end of the stream or for
				// readTimeout, which is infinite by default. If the delay wins and the stream
				// wasn't ended, a TimeoutException is thrown; otherwise the loop checks the ring
				// again.
				if (await Task.WhenAny(written, cancellationEventAsync.WaitAsync(), Task.Delay(readTimeout, cancellationToken)) != written && !cancellationEventAsync.IsSet)
					throw new TimeoutException();
			}
		}

		public sealed override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
		{
			// Blocks the calling thread on ReadAsync, with the same waiting and timeout.
			return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
		}

		public sealed override Int64 Seek(Int64 offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public sealed override void SetLength(Int64 value)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Ends the stream: readers get what is left, then 0.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void CancelCurrentOperations()
		{
			cancellationEventAsync.Set();
		}

		private InstanceLogger Log { [MethodImpl(MethodImplOptions.NoInlining)] get; }
	}
}
