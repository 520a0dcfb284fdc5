/*
 * Coordinates the screen-sharing service for the process: it starts, binds to, stops and tracks
 * the service, and turns the service's callbacks into state snapshots. A start goes from
 * StartScreenSharingService through the main activity's permission request to
 * StartServiceFromSharingIntent. That method starts the service and binds to it, and the bind
 * callback then subscribes to the service's events and begins sharing. A stop either finishes at
 * once or, if the service can't close yet, waits for its can-be-closed event before unbinding and
 * sending the stop command. Each change updates one shared summary under a lock and raises an
 * event with a copy.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using BrideNor.Droid.Services;
using BrideNor.Host;
using BrideNor.Interfaces;
using Proxy.Mono.Utility.PrxLog;

namespace BrideNor.Droid
{
	internal class ScreenSharingMgr
	{
		#region === Public Methods ===
		/// <summary>
		/// Raised with a copy of the summary after each state or error change, and on refresh.
		/// Handlers run synchronously on whatever thread made the change, so they must not assume
		/// the UI thread.
		/// </summary>
		public event EventHandler<SharingStateSummaryEventArgs> CurrentSharingStateSummary;
		#endregion === Public Methods ===

		#region === Private Methods ===
		/// <summary>
		/// Set by SetMainActivity; while it is null, StartScreenSharingService only logs and
		/// returns.
		/// </summary>
		MainActivity Activity { get; set; }
		/// <summary>
		/// One connection object is reused for every bind and unbind of the service; its connect
		/// and disconnect handlers are attached once, in the constructor.
		/// </summary>
		ScreenSharingServiceConnection ServiceConnection { get; set; }
		public PlatformServices_Android PlatformServices { get; private set; }
		public ScreenSharingServices_Android ScreenSharingServices { get; private set; }
		#endregion === Private Methods ===

		#region === Constructor ===
		/// <summary>
		/// Creates the single instance the first time the type is used, so Current is never null.
		/// </summary>
		static ScreenSharingMgr()
		{
			Current = new ScreenSharingMgr();
		}

		/// <summary>
		/// Order matters here. Platform services are created and initialized first, then the
		/// screen-sharing services object, whose constructor subscribes to this instance's state
		/// event, and last the service connection with its handlers.
		/// </summary>
		protected ScreenSharingMgr()
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "ScreenSharingMgr Created");
			PlatformServices = new PlatformServices_Android();
			PlatformServices.Initialize();

			ScreenSharingServices = new ScreenSharingServices_Android(this);

			ServiceConnection = new ScreenSharingServiceConnection();
			ServiceConnection.ServiceConnected += OnScreenSharingServiceConnected;
			ServiceConnection.ServiceDisconnected += OnScreenSharingServiceDisconnected;
		}
		#endregion === Constructor ===

		#region === Public Methods ===
		public static ScreenSharingMgr Current { get; }

		/// <summary>
		/// Stores the activity that asks for screen-capture permission and hands it to the platform
		/// services; passing null blocks later starts.
		/// </summary>
		public void SetMainActivity(MainActivity activity)
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "SetMainActivity Called with {0}", activity == null ? "'null'." : "an 'Activity' instance.");
			Activity = activity;
			PlatformServices.SetMainActivity(Activity);
		}

		public void SetUrlInvocationString(string urlInvocationString)
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "SetUrlInvocationString Called with {0}", urlInvocationString);
			PlatformServices.SetUrlInvocationString(urlInvocationString);
		}

		public void FlushLogs()
		{
			PlatformServices.FlushLogs();
		}

		public void StartScreenSharingService()
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "StartScreenSharingService Called");
			// With no summary yet, a start is allowed; otherwise the summary must report that the
			// service can be started, or the call only logs and returns.
			lock (SharingStateSummaryLock)
			{
				if (SharingStateSummary != null && !SharingStateSummary.ServiceCanBeStarted)
				{
					Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "StartScreenSharingService Wrong Service State: {0}", SharingStateSummary.LastState);
					return;
				}
			}
			if (Activity == null)
			{
				Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "StartScreenSharingService Wrong Service State: 'Activity' is not set.");
				return;
			}

			// ServiceStarting is reported before the activity asks the user. Clearing the
			// deferred-stop flag means a late can-be-closed event from an earlier stop does
			// nothing.
			SetCurrentState(SharingState.ServiceStarting);
			WaitUntilServiceCanBeStopped = false;
			Activity.RequestScreenSharingIntentAndStartService();
		}

		/// <summary>
		/// Runs on a thread-pool task, so it returns before the service is started or bound. The
		/// permission intent reaches the service as an extra next to the start command.
		/// </summary>
		public void StartServiceFromSharingIntent(Intent sharingIntent)
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "StartServiceFromSharingIntent Called");
			Task.Run(() =>
			{
				Intent serviceIntent = new Intent(Android.App.Application.Context, typeof(ScreenSharingService));
				serviceIntent.PutExtra("COMMAND", (int)ServiceCommand.START_SCREEN_SHARING_FROM_SHARE_INTENT);
				serviceIntent.PutExtra("PERMISSION", sharingIntent);
				// From API level O on, the service is started as a foreground service; earlier
				// levels use a plain start.
				if ((int)Build.VERSION.SdkInt >= (int)BuildVersionCodes.O)
				{
					Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "StartServiceFromSharingIntent Calling StartForegroundService");
					Android.App.Application.Context.StartForegroundService(serviceIntent);
				}
				else
				{
					Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "StartServiceFromSharingIntent Calling StartService");
					Android.App.Application.Context.StartService(serviceIntent);
				}
				// The start flag is set before binding so that OnScreenSharingServiceConnected
				// treats this bind as part of a start rather than as a state probe.
				ServiceStartWasRequested = true;
				ServiceStopWasRequested = false;

				Intent intent = new Intent(Android.App.Application.Context, typeof(ScreenSharingService));
				Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "StartServiceFromSharingIntent Calling service binding");
				// The bind result arrives later, through the connection's event, in
				// OnScreenSharingServiceConnected.
				Android.App.Application.Context.BindService(intent, ServiceConnection, Bind.AutoCreate);
			});
		}

		/// <summary>
		/// Recording this state lets the summary decide whether a new start is allowed.
		/// </summary>
		public void OnUserDidntAllowScreenSharing()
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnUserDidntAllowScreenSharing Called");
			SetCurrentState(SharingState.UserDidntAllowScreenSharing);
		}

		public void StopScreenSharingService()
		{
			lock (SharingStateSummaryLock)
			{
				// Same pattern as the start guard: with no summary yet, a stop may go ahead.
				if (SharingStateSummary != null && !SharingStateSummary.ServiceCanBeStopped)
				{
					Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "StopScreenSharingService Wrong Service State: {0}", SharingStateSummary.LastState);
					return;
				}
			}
			SetCurrentState(SharingState.ServiceStopping);
			ServiceStartWasRequested = false;
			ServiceStopWasRequested = true;

			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "StopScreenSharingService Called");

			// This is null when no binder is held, and in that case the unbind and the stop
			// command below still run.
			ScreenSharingService service = Current.ScreenSharingService;
			if (service != null)
			{
				Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "StopScreenSharingService Stopping the Screen Sharing");
				// A false return means the service can't close yet. The flag defers the unbind and
				// the stop command to OnServiceCanBeClosed.
				if (!service.StopScreenSharing())
				{
					WaitUntilServiceCanBeStopped = true;
					return;
				}
			}

			if (ServiceConnection != null)
			{
				Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "StopScreenSharingService Unbinding from ScreenSharingService");
				Android.App.Application.Context.UnbindService(ServiceConnection);
			}

			// The stop command is delivered through the start-service call, so the service
			// receives it as a command.
			SendStopServiceIntent();
		}

		/// <summary>
		/// Binds to get fresh state. If the binder is already present and bound, the current
		/// summary is reported at once. Otherwise the connect callback decides, and it unbinds when
		/// no start was requested and the service isn't running.
		/// </summary>
		public void RefreshScreenSharingServiceState()
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "ReconnectToScreenSharingService Called");
			
			Intent intent = new Intent(Android.App.Application.Context, typeof(ScreenSharingService));
			if (Android.App.Application.Context.BindService(intent, ServiceConnection, Bind.AutoCreate))
			{
				if (ServiceConnection.Binder != null && ServiceConnection.Binder.IsBound)
				{
					ReportCurrentSharingState();
				}
			}
		}
		#endregion === Public Methods ===

		#region === Private Methods ===

		/// <summary>
		/// Null until the connection holds a binder.
		/// </summary>
		public ScreenSharingService ScreenSharingService
		{
			get
			{
				return ServiceConnection.Binder?.Service;
			}
		}

		/// <summary>
		/// Sends the stop command with the same API-level split that is used for starting.
		/// </summary>
		void SendStopServiceIntent()
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "SendStopServiceIntent Called");
			Intent serviceIntent = new Intent(Android.App.Application.Context, typeof(ScreenSharingService));
			serviceIntent.PutExtra("COMMAND", (int)ServiceCommand.STOP_SCREEN_SHARING_SERVICE);
			if ((int)Build.VERSION.SdkInt >= (int)BuildVersionCodes.O)
			{
				Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "SendStopServiceIntent Calling StartForegroundService");
				Android.App.Application.Context.StartForegroundService(serviceIntent);
			}
			else
			{
				Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "SendStopServiceIntent Calling StartService");
				Android.App.Application.Context.StartService(serviceIntent);
			}
		}

		/// <summary>
		/// Changes the shared summary under the lock, creating it on first use, then reports a copy
		/// outside the lock. That way handlers never run while the lock is held, and later changes
		/// can't alter what they see. Example: OnSharingStarted passes SharingStarted with the
		/// service's type, while other callers leave the type as None.
		/// </summary>
		void SetCurrentState(SharingState state, SharingType sharingType = SharingType.None)
		{
			SharingStateSummary summaryCopy = null;
			lock (SharingStateSummaryLock)
			{
				if (SharingStateSummary == null) SharingStateSummary = new SharingStateSummary();
				SharingStateSummary.SetState(state, sharingType);
				summaryCopy = new SharingStateSummary(SharingStateSummary);
			}
			ReportCurrentSharingState(summaryCopy);
		}

		/// <summary>
		/// Follows the same lock, copy and report sequence as SetCurrentState, but records an
		/// exception in the summary.
		/// </summary>
		void SetCurrentError(Exception error)
		{
			SharingStateSummary summaryCopy = null;
			lock (SharingStateSummaryLock)
			{
				if (SharingStateSummary == null) SharingStateSummary = new SharingStateSummary();
				SharingStateSummary.SetError(error);
				summaryCopy = new SharingStateSummary(SharingStateSummary);
			}
			ReportCurrentSharingState(summaryCopy);
		}

		/// <summary>
		/// With no argument, it takes a snapshot of the current summary under the lock; if nothing
		/// has been recorded yet, no event is raised.
		/// </summary>
		void ReportCurrentSharingState(SharingStateSummary sharingStateSummary = null)
		{
			if (sharingStateSummary == null)
			{
				lock (SharingStateSummaryLock)
				{
					if (SharingStateSummary != null) sharingStateSummary = new SharingStateSummary(SharingStateSummary);
				}
			}
			if (sharingStateSummary != null)
			{
				CurrentSharingStateSummary?.Invoke(this, new SharingStateSummaryEventArgs(sharingStateSummary));
			}
		}

		/// <summary>
		/// There are three cases. A bind that wasn't part of a start, finding the service not
		/// running, simply unbinds. A running service gets the handlers attached and sharing
		/// started. A start that failed reports the service's error, or a generic one, and unbinds.
		/// </summary>
		void OnScreenSharingServiceConnected(object sender, ServiceConnectedEventArgs e)
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnScreenSharingServiceConnected Called");
			if (!ServiceStartWasRequested && !ServiceConnection.Binder.Service.ServiceStarted)
			{
				Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnScreenSharingServiceConnected Service wasn't started. Unbinding from ScreenSharingService");
				Android.App.Application.Context.UnbindService(ServiceConnection);
				return;
			}
			if (ServiceConnection.Binder.Service.ServiceStarted)
			{
				// These six subscriptions are removed in OnServiceStopped; without that, a later
				// connect would attach them twice.
				ScreenSharingService.ConnectionStateChanged += OnSharingServiceConnectionStateChanged;
				ScreenSharingService.SharingStarted += OnSharingStarted;
				ScreenSharingService.SharingStopped += OnSharingStopped;
				ScreenSharingService.UserRequestedStop += OnUserRequestedStop;
				ScreenSharingService.ServiceCanBeClosed += OnServiceCanBeClosed;
				ScreenSharingService.ServiceStopped += OnServiceStopped;

				// ServiceStarted is reported before StartScreenSharing, so later sharing and
				// connection states follow it.
				SetCurrentState(SharingState.ServiceStarted);
				ScreenSharingService.StartScreenSharing();
			}
			else
			{
				if (ServiceConnection.Binder.Service.ServiceError != null)
				{
					Log.WriteError(PlatformLogFlags.AndroidLogFlag, "OnScreenSharingServiceConnected Service wasn't started. Error: "
						+ ServiceConnection.Binder.Service.ServiceError.Message
						+ ". Unbinding from ScreenSharingService");
					SetCurrentError(ServiceConnection.Binder.Service.ServiceError);
				}
				else
				{
					Log.WriteError(PlatformLogFlags.AndroidLogFlag, "OnScreenSharingServiceConnected Service wasn't started. Unbinding from ScreenSharingService");
					SetCurrentError(new Exception("Failed to start Foreground Service."));
				}
				Android.App.Application.Context.UnbindService(ServiceConnection);
				ReportCurrentSharingState();
			}
		}

		/// <summary>
		/// Tries to bind again; the service is reported stopped only if that bind call fails.
		/// </summary>
		void OnScreenSharingServiceDisconnected(object sender, EventArgs e)
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnScreenSharingServiceDisconnected Called");
			Intent intent = new Intent(Android.App.Application.Context, typeof(ScreenSharingService));
			if (!Android.App.Application.Context.BindService(intent, ServiceConnection, Bind.AutoCreate))
			{
				Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnScreenSharingServiceDisconnected Failed to re-bind to Service. Reporting 'SharingState.ServiceStopped'.");
				SetCurrentState(SharingState.ServiceStopped);
			}
		}

		void OnSharingStarted(object sender, SharingStartedEventArgs e)
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnSharingStarted Called");
			SetCurrentState(SharingState.SharingStarted, e.SharingType);
		}

		void OnSharingStopped(object sender, SharingStoppedEventArgs e)
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnSharingStopped Called");
			SetCurrentState(SharingState.SharingStopped);
		}

		void OnUserRequestedStop(object sender, EventArgs e)
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnUserRequestedStop Called");
			// A stop requested from the service side takes the same guarded path as StopSharing.
			StopScreenSharingService();
		}

		void OnServiceCanBeClosed(object sender, EventArgs e)
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnServiceCanBeClosed Called");
			// Does nothing unless StopScreenSharingService deferred a stop; in that case it
			// completes that stop once and clears the flag.
			if (WaitUntilServiceCanBeStopped)
			{
				WaitUntilServiceCanBeStopped = false;
				if (ServiceConnection != null)
				{
					Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnServiceCanBeClosed Unbinding from ScreenSharingService");
					Android.App.Application.Context.UnbindService(ServiceConnection);
				}
				SendStopServiceIntent();
			}
		}

		private void OnSharingServiceConnectionStateChanged(object sender, ConnectionStateEventArgs e)
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnSharingServiceConnectionStateChanged Called: {0}.", e.State);
			// Maps connection states to reverse-connection states; a value not listed changes
			// nothing. On Error, the error is recorded first and then a full stop is attempted.
			switch (e.State)
			{
				case ConnectionState.Connecting:
					SetCurrentState(SharingState.ReverseConnectionConnectingToGateway);
					break;

				case ConnectionState.Connected:
					SetCurrentState(SharingState.ReverseConnectionEstablished);
					break;

				case ConnectionState.Disconnected:
					SetCurrentState(SharingState.ReverseConnectionClosed);
					break;

				case ConnectionState.Disconnecting:
					SetCurrentState(SharingState.ReverseConnectionClosing);
					break;

				case ConnectionState.Error:
					SetCurrentError(e.Error);
					Log.WriteError(PlatformLogFlags.AndroidLogFlag, "OnSharingServiceConnectionStateChanged Got an error: {0}, stopping ScreenSharingService.",
						e.Error.Message);
					StopScreenSharingService();
					break;
			}
		}

		void OnServiceStopped(object sender, ServiceStoppedEventArgs e)
		{
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnScreenSharingServiceStopped Called");
			// Detaches exactly the handlers added on connect, then reports the stop.
			ScreenSharingService.ConnectionStateChanged -= OnSharingServiceConnectionStateChanged;
			ScreenSharingService.SharingStarted -= OnSharingStarted;
			ScreenSharingService.SharingStopped -= OnSharingStopped;
			ScreenSharingService.UserRequestedStop -= OnUserRequestedStop;
			ScreenSharingService.ServiceCanBeClosed -= OnServiceCanBeClosed;
			ScreenSharingService.ServiceStopped -= OnServiceStopped;

			SetCurrentState(SharingState.ServiceStopped);
		}
		#endregion === Private Methods ===

		#region === Private Properties ===
		PrxLog.InstanceLogger instanceLogger;
		/// <summary>
		/// Created on first use and bound to this instance.
		/// </summary>
		PrxLog.InstanceLogger Log {
			get {
				if (instanceLogger == null) {
					instanceLogger = new PrxLog.InstanceLogger(DebugLogger.Log, this);
				}
				return instanceLogger;
			}
		}
		
		/// <summary>
		/// Null until the first state or error is set; it is read and written only inside
		/// SharingStateSummaryLock.
		/// </summary>
		SharingStateSummary SharingStateSummary { get; set; }
		object SharingStateSummaryLock = new object();
		
		/// <summary>
		/// True from a requested start until the next stop, which lets the connect callback tell a
		/// start from a refresh bind.
		/// </summary>
		bool ServiceStartWasRequested { get; set; }
		bool ServiceStopWasRequested { get; set; }

		/// <summary>
		/// Set when the service couldn't close during a stop; cleared by a new start or by
		/// OnServiceCanBeClosed.
		/// </summary>
		bool WaitUntilServiceCanBeStopped { get; set; }
		#endregion === Private Properties ===
	}
}
