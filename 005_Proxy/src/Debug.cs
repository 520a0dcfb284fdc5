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
			Mono.Utility.PrxLog.PrxLog.Header = "Calvivo.PrxMinimalTester.IOS";
			Log = Mono.Utility.PrxLog.PrxLog.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.Name);
		}
	}
}
