/*
 * Holds one shared logger, created once in the static constructor and named after this class.
 */
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Proxy
{
	internal static class Debug
	{
		public static Mono.Utility.PrxLog.Logger Log;

		[MethodImpl(MethodImplOptions.NoInlining)]
		static Debug()
		{
			Log = new Mono.Utility.PrxLog.Logger(MethodInfo.GetCurrentMethod().DeclaringType.Name);
		}
	}
}
