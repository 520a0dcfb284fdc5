using System;
using System.IO;
using System.Runtime.CompilerServices;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace Proxy.Mono.Transport.PrxNetClient
{
	/// <summary>
	/// Класс упаковывает параметры сессии: ФЛАГИ ВОЗМОЖНОСТЕЙ (ASF_CAPS, PRX_CAPS), размер буфера шифрации, максимальный размер сообщения,
	/// имя подключенного клиента.
	/// Имеет методы упаковки и распаковки для использования при сериализации и десериализации.
	/// </summary>
	public sealed class PrxSessionParameters
	{
		private UInt32 capabilities;
		private UInt32 sigBufferSize;
		private UInt32 maxMessageSize;
		private UInt32 funkCapabilities;
		private String packageName;
		private InstanceLogger instanceLogger;

		/// <summary>
		/// Конструктор (для клиента).
		/// </summary>
		/// <param name="caps">Флаги PRX_CAP_xxx. (PRX-специфичные флаги поведения).</param>
		/// <param name="packageName"></param>
		/// <param name="funkcaps"></param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public PrxSessionParameters(UInt32 caps, String packageName, UInt32 funkcaps)
		{
			capabilities = caps;
			this.packageName = packageName ?? "";
			funkCapabilities = funkcaps;
			maxMessageSize = 65536;
		}

		/// <summary>
		/// Конструктор (для десериализации).
		/// </summary>
		/// <param name="reader"></param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public PrxSessionParameters(BinaryReader reader)
		{
			BuildFromReader(reader);
		}

		/// <summary>
		/// Layout: caps, signature buffer size, maximum message size, funk caps (u32 each, little-endian),
		/// then the package name (u16 byte count, UTF-8).
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void BuildFromReader(BinaryReader reader)
		{
			capabilities = reader.ReadUInt32();
			sigBufferSize = reader.ReadUInt32();
			maxMessageSize = reader.ReadUInt32();
			funkCapabilities = reader.ReadUInt32();
			packageName = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16()));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Serialize(BinaryWriter writer)
		{
			byte[] name = System.Text.Encoding.UTF8.GetBytes(packageName);
			writer.Write(capabilities);
			writer.Write(sigBufferSize);
			writer.Write(maxMessageSize);
			writer.Write(funkCapabilities);
			writer.Write((UInt16)name.Length);
			writer.Write(name);
		}

		public Int32 BinarySize { [MethodImpl(MethodImplOptions.NoInlining)] get => 18 + System.Text.Encoding.UTF8.GetByteCount(packageName); }

		public UInt32 Capabilities { [MethodImpl(MethodImplOptions.NoInlining)] get => capabilities; }

		public UInt32 SigBufferSize { [MethodImpl(MethodImplOptions.NoInlining)] get => sigBufferSize; }

		public UInt32 MaxMessageSize { [MethodImpl(MethodImplOptions.NoInlining)] get => maxMessageSize; }

		public UInt32 FunkCapabilities { [MethodImpl(MethodImplOptions.NoInlining)] get => funkCapabilities; }

		public String PackageName { [MethodImpl(MethodImplOptions.NoInlining)] get => packageName; }

		private InstanceLogger Log { [MethodImpl(MethodImplOptions.NoInlining)] get => instanceLogger ?? (instanceLogger = new InstanceLogger(Proxy.Debug.Log, this)); }
	}
}
