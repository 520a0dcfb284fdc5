/*
 * Holds one shared Logger, tagged "BrideNor.Android", that the Android classes wrap in
 * per-instance loggers.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Xamarin.Forms;

using BrideNor.Droid;
using Proxy.Mono.Utility.PrxLog;

namespace BrideNor.Droid
{
	static class DebugLogger
	{
		public static Logger Log = new Logger("BrideNor.Android");
	}
}
