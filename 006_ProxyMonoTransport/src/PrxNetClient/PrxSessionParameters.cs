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
		}

		/// <summary>
		/// Конструктор (для десериализации).
		/// </summary>
		/// <param name="reader"></param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public PrxSessionParameters(BinaryReader reader)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void BuildFromReader(BinaryReader reader)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Serialize(BinaryWriter writer)
		{
		}

		public Int32 BinarySize { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		public UInt32 Capabilities { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		public UInt32 SigBufferSize { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		public UInt32 MaxMessageSize { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		public UInt32 FunkCapabilities { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		public String PackageName { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		private InstanceLogger Log { [MethodImpl(MethodImplOptions.NoInlining)] get; }
	}
}
