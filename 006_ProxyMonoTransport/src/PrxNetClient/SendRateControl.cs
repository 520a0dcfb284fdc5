using System;
using System.Runtime.CompilerServices;
using Nito.AsyncEx;

namespace Proxy.Mono.Transport.PrxNetClient {
	public sealed class SendRateControl {
		private bool inited;
		private Int32 currentBandwidth;
		private Int32 chunkSize;
		private Int32 tokensCapacity;
		private Double oneTokenTimeslotMs;
		private Int32 tokensInTheBucket;
		private Int32 borrowedTokens;
		private Int32 lastTimeWait;
		private DateTime timestamp;
		private object ThisLock;

		private bool Inited { [MethodImpl(MethodImplOptions.NoInlining)] set {} }

		private Int32 CurrentBandwidth { [MethodImpl(MethodImplOptions.NoInlining)] set {} }

		private Int32 ChunkSize { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		private Int32 TokensCapacity { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		private Double OneTokenTimeslotMs { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		private Int32 TokensInTheBucket { [MethodImpl(MethodImplOptions.NoInlining)] set {} }

		private Int32 BorrowedTokens { [MethodImpl(MethodImplOptions.NoInlining)] set {} }

		private Int32 LastTimeWait { [MethodImpl(MethodImplOptions.NoInlining)] set {} }

		private DateTime Timestamp { [MethodImpl(MethodImplOptions.NoInlining)] set {} }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public SendRateControl() {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void AccumulateNewTokens() {
		}
	}
}
