/*
 * Keeps a token bucket for paced sending. Tokens are earned over time at the configured bandwidth,
 * tokens owed are repaid first, and the bucket never holds more than its capacity.
 * AccumulateNewTokens makes its changes under ThisLock.
 */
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
		/// <summary>
		/// Tokens owed; newly earned tokens pay this off before any reach the bucket.
		/// </summary>
		private Int32 borrowedTokens;
		private Int32 lastTimeWait;
		private DateTime timestamp;
		private object ThisLock;

		private bool Inited { [MethodImpl(MethodImplOptions.NoInlining)] set { inited = value; } }

		private Int32 CurrentBandwidth { [MethodImpl(MethodImplOptions.NoInlining)] set { currentBandwidth = value; } }

		private Int32 ChunkSize { [MethodImpl(MethodImplOptions.NoInlining)] get => chunkSize; }

		private Int32 TokensCapacity { [MethodImpl(MethodImplOptions.NoInlining)] get => tokensCapacity; }

		private Double OneTokenTimeslotMs { [MethodImpl(MethodImplOptions.NoInlining)] get => oneTokenTimeslotMs; }

		private Int32 TokensInTheBucket { [MethodImpl(MethodImplOptions.NoInlining)] set { tokensInTheBucket = value; } }

		private Int32 BorrowedTokens { [MethodImpl(MethodImplOptions.NoInlining)] set { borrowedTokens = value; } }

		private Int32 LastTimeWait { [MethodImpl(MethodImplOptions.NoInlining)] set { lastTimeWait = value; } }

		private DateTime Timestamp { [MethodImpl(MethodImplOptions.NoInlining)] set { timestamp = value; } }

		/// <summary>
		/// A token bucket: a token per chunk of ChunkSize bytes, at the current bandwidth (bytes per
		/// second), at most TokensCapacity of them; unlimited (not inited) until a bandwidth is set.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public SendRateControl() {
			ThisLock = new object();
			chunkSize = 4096;
			tokensCapacity = 16;
			Inited = false;
			CurrentBandwidth = 0;
			TokensInTheBucket = tokensCapacity;
			BorrowedTokens = 0;
			LastTimeWait = 0;
			Timestamp = DateTime.UtcNow;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void AccumulateNewTokens() {
			lock (ThisLock) {
				DateTime now = DateTime.UtcNow;
				// Milliseconds per token. At 40960 bytes per second with 4096-byte chunks this is
				// 1000 * 4096 / 40960 = 100 ms; a zero bandwidth gives 0, which refills the bucket
				// to capacity.
				oneTokenTimeslotMs = currentBandwidth > 0 ? 1000.0 * ChunkSize / currentBandwidth : 0;
				if (!inited || OneTokenTimeslotMs <= 0) {
					TokensInTheBucket = TokensCapacity;
				}
				else {
					// Trace: 350 ms since the timestamp at 100 ms per token earns 3 tokens. With 1
					// borrowed, 1 repays the debt and 2 go to the bucket, capped at 16. The 50 ms
					// remainder is not carried over, because the timestamp moves to now.
					int earned = (int)((now - timestamp).TotalMilliseconds / OneTokenTimeslotMs);
					// Under one timeslot nothing changes and the timestamp stays where it was, so
					// short intervals add up until a token is earned.
					if (earned <= 0)
						return;
					int repaid = Math.Min(earned, borrowedTokens);
					BorrowedTokens = borrowedTokens - repaid;
					TokensInTheBucket = Math.Min(TokensCapacity, tokensInTheBucket + earned - repaid);
				}
				Timestamp = now;
			}
		}
	}
}
