using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Mono.Security.Cryptography
{
	/// <summary>
	/// A secure (managed) implementation of the ARCFOUR algorithm
	/// </summary>
	public sealed partial class ARC4Managed : RC4, ICryptoTransform
	{
		private byte[] key;
		private byte[] state = new byte[256];
		private byte x;
		private byte y;

		/// <summary>
		/// Constructs a new ARC4Managed object
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public ARC4Managed()
		{
		}

		/// <summary>
		/// Releases resources held by the object
		/// </summary>
		/// 
		/// <param name="disposing">Disposing (true), or disposed (false)</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override sealed void Dispose (bool disposing)
		{
			if (key != null) Array.Clear(key, 0, key.Length);
			Array.Clear(state, 0, state.Length);
			x = y = 0;
			base.Dispose(disposing);
		}

		/// <summary>
		/// Only the setter is overridden here, so reading Key still uses the getter inherited from
		/// RC4 and SymmetricAlgorithm.
		/// </summary>
		public override sealed byte[] Key 
		{ 
			[MethodImpl(MethodImplOptions.NoInlining)]
			set 
			{
				if (value == null) throw new ArgumentNullException(nameof(Key));
				KeyValue = key = (byte[])value.Clone();
				KeySetup(key);
			}
		}

		// we need to override because we can't rely on the base class to call our
		// property (and our Key generation)
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override sealed void GenerateIV () 
		{
			// not used in a stream cipher
			IVValue = Array.Empty<byte>();
		}

		// we need to override because we can't rely on the base class to call our
		// property (and our Key generation)
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override sealed void GenerateKey () 
		{
			Key = RandomNumberGenerator.GetBytes(KeySizeValue >> 3);
		}

		public override ICryptoTransform CreateEncryptor (byte[] rgbKey, byte[] rgbIV)
		{
			Key = rgbKey;
			return this;
		}

		public override ICryptoTransform CreateDecryptor (byte[] rgbKey, byte[] rgbIV)
		{
			return CreateEncryptor(rgbKey, rgbIV);
		}

		public bool CanReuseTransform { get { return false; } }

		public bool CanTransformMultipleBlocks { get { return true; } }

		public int InputBlockSize { get { return 1; } }

		public int OutputBlockSize { get { return 1; } }

		public int TransformBlock (byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
		{
			CheckInput(inputBuffer, inputOffset, inputCount);
			if (outputBuffer == null) throw new ArgumentNullException(nameof(outputBuffer));
			if (outputOffset < 0 || outputOffset > outputBuffer.Length - inputCount) throw new ArgumentOutOfRangeException(nameof(outputOffset));
			return InternalTransformBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
		}

		public byte[] TransformFinalBlock (byte[] inputBuffer, int inputOffset, int inputCount)
		{
			CheckInput(inputBuffer, inputOffset, inputCount);
			byte[] output = new byte[inputCount];
			InternalTransformBlock(inputBuffer, inputOffset, inputCount, output, 0);
			return output;
		}

		// RC4 keystream generation (PRGA), XORed over the input.
		private int InternalTransformBlock (byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
		{
			for (int i = 0; i < inputCount; i++) {
				x = (byte)(x + 1);
				y = (byte)(y + state[x]);
				byte t = state[x]; state[x] = state[y]; state[y] = t;
				outputBuffer[outputOffset + i] = (byte)(inputBuffer[inputOffset + i] ^ state[(byte)(state[x] + state[y])]);
			}
			return inputCount;
		}
		
		/// <summary>
		/// The class is sealed and this method is private, so only code inside ARC4Managed can call
		/// it.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void KeySetup(byte[] keyBytes)
		{
			// RC4 key scheduling (KSA)
			for (int i = 0; i < 256; i++) state[i] = (byte)i;
			x = y = 0;
			byte j = 0;
			for (int i = 0; i < 256; i++) {
				j = (byte)(j + state[i] + keyBytes[i % keyBytes.Length]);
				byte t = state[i]; state[i] = state[j]; state[j] = t;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void CheckInput (byte[] inputBuffer, int inputOffset, int inputCount) 
		{
			if (inputBuffer == null) throw new ArgumentNullException("inputBuffer");
			if (inputOffset < 0) throw new ArgumentOutOfRangeException("inputOffset");
			if (inputCount < 0) throw new ArgumentOutOfRangeException("inputCount");
			if (inputOffset > inputBuffer.Length - inputCount) throw new ArgumentException("Overflow", "inputBuffer");
		}
	}
}
