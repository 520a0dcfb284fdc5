/*
 * Exposes the transport layer's localized error messages as static read-only string properties,
 * alongside a static ResourceManager and CultureInfo.
 */
using System;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace Proxy.Mono.Transport.PrxNetClient
{
	/// <summary>
	///   Класс ресурса со строгой типизацией для поиска локализованных строк и т.д.
	/// </summary>
	internal sealed class strings
	{
		private static ResourceManager resourceMan;
		private static CultureInfo resourceCulture;

		/// <summary>
		/// Each property declares only a getter. As a static auto-property, it can be assigned only
		/// in the type's initializers or static constructor.
		/// </summary>
		internal static ResourceManager ResourceManager { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		internal static String Error_AccessDenied { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		/// <summary>
		/// Two keys, AsfProtocolError and NetSessionMgr, come both as a plain property and as a
		/// _Formatted one, so callers choose between them by name.
		/// </summary>
		internal static String Error_ApplicationNotSupported_Formatted { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		internal static String Error_AsfProtocolError { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		internal static String Error_AsfProtocolError_Formatted { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		internal static String Error_CredentialsDenied { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		internal static String Error_FyiError { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		internal static String Error_InvalidAsfState { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		internal static String Error_NetSessionMgr { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		internal static String Error_NetSessionMgr_Formatted { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		internal static String Error_NoTransportListenedDefined { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		internal static String Error_TransportAlreadyDefined { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		internal static String Error_TransportIsClosed { [MethodImpl(MethodImplOptions.NoInlining)] get; }

		internal static String Error_UnknownProtocol { [MethodImpl(MethodImplOptions.NoInlining)] get; }
	}
}
