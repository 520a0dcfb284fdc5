using System;
using System.Runtime.CompilerServices;
using Nito.AsyncEx;
using Proxy.Mono.Utility.PrxLog;
using System.Threading;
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
		}

		public sealed override Boolean CanRead { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		public sealed override Boolean CanSeek { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		public sealed override Boolean CanWrite { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public sealed override void Flush()
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Flush(Int32 millisecondsTimeout)
		{
		}

		public sealed override Int64 Length { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		public sealed override Int64 Position { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

		public sealed override Int32 ReadTimeout { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public sealed override void Write(Byte[] buffer, Int32 offset, Int32 count)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public sealed override void SetLength(Int64 value)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void CancelCurrentOperations()
		{
		}

		private InstanceLogger Log { [MethodImpl(MethodImplOptions.NoInlining)] get; }
	}
}
