/*
 * Exposes screen sharing to the shared code by forwarding start, stop and refresh calls to the
 * coordinator. It re-raises the coordinator's state summaries on the Android main thread. Only the
 * screen-sharing type can be requested.
 */
using System;
using BrideNor.Interfaces;
using BrideNor.Droid.Services;
using Proxy.Mono.Utility.PrxLog;

namespace BrideNor.Droid
{
	internal class ScreenSharingServices_Android : Java.Lang.Object, IScreenSharingServices
	{
		#region === Public Methods ===
		public event EventHandler<SharingStateSummaryEventArgs> CurrentSharingStateSummary;
		#endregion === Public Methods ===

		#region === Private Methods ===
		ScreenSharingMgr Mgr { get; set; }
		
		SharingType RequestedSharingType { get; set; }
		#endregion === Private Methods ===

		#region === Constructor ===
		/// <summary>
		/// Throws ArgumentException on a null coordinator. Subscribing here means every summary the
		/// coordinator raises from then on is relayed.
		/// </summary>
		public ScreenSharingServices_Android(ScreenSharingMgr mgr)
		{
			if (mgr == null)
			{
				throw new ArgumentException("ScreenSharingServices_Android requires ScreenSharingMgr instance.");
			}
			Mgr = mgr;
			RequestedSharingType = SharingType.None;

			Mgr.CurrentSharingStateSummary += OnCurrentSharingStateSummary;
		}
		#endregion === Constructor ===

		#region === Public Methods ===
		public void StartSharing(SharingType type)
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "StartSharing Called: {0}", type);
			// Any other type throws before the coordinator is touched.
			if (type != SharingType.ScreenSharing)
			{
				throw new ArgumentException(string.Format("We currently support 'ScreenSharing' only. {0} was requested.", type));
			}
			RequestedSharingType = type;
			Mgr.StartScreenSharingService();
		}

		public void StopSharing()
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "StopSharing Called.");
			Mgr.StopScreenSharingService();
		}

		public void StartStateRefresh()
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "StartStateRefresh Called.");
			Mgr.RefreshScreenSharingServiceState();
		}

		/// <summary>
		/// Only logs, because a refresh is a single bind and leaves nothing running to stop.
		/// </summary>
		public void StopStateRefresh()
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "StopStateRefresh Called.");
		}

		void OnCurrentSharingStateSummary(object sender, SharingStateSummaryEventArgs e)
		{
			// The coordinator may raise its event off the UI thread, so the relay is posted to the
			// main looper. Subscribers always run on the main thread, after this method has
			// returned.
			using (var h = new global::Android.OS.Handler(global::Android.OS.Looper.MainLooper))
			{
				h.Post(() =>
				{
					CurrentSharingStateSummary?.Invoke(this, e);
				});
			}
		}
		#endregion === Public Methods ===

		#region === Private Properties ===
		PrxLog.InstanceLogger instanceLogger;
		PrxLog.InstanceLogger Log {
			get {
				if (instanceLogger == null) {
					instanceLogger = new PrxLog.InstanceLogger(DebugLogger.Log, this);
				}
				return instanceLogger;
			}
		}
		#endregion === Private Properties ===
	}
}
