/*
 * Runs an Android foreground service that captures the screen through MediaProjection, encodes it
 * as H.264 with a surface-input MediaCodec, and hands the encoded frames to the remote-control
 * application object that a host creates. Commands arrive as intents in OnStartCommand, while
 * public methods such as StartScreenSharing and StopScreenSharing drive capture and the public
 * events report progress. Once the host reports that an application started and that application
 * asks for outgoing video, MainLoop runs on the main looper about every 30 ms. Each pass
 * reconfigures the encoder when the screen changes and drains its output into batched packets.
 * Shutdown is asynchronous: end-of-stream is signalled to the encoder, and ServiceCanBeClosed
 * fires only once both the application and the host have reported that they stopped.
 */
using System;
using System.Linq;
using System.Timers;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Hardware.Display;
using Android.Media;
using Android.Media.Projection;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Util;
using AndroidX.Core.App;
using Java.Lang;
using Proxy.Mono.Common.MediaDataStream;
using Proxy.Mono.Utility;

using BrideNor.Host;
using BrideNor.Interfaces;

namespace BrideNor.Droid.Services
{
    /// <summary>
    /// Declares the media-projection foreground service type, which the StartForeground call made
    /// for the START command runs under.
    /// </summary>
    [Service(ForegroundServiceType =
        Android.Content.PM.ForegroundService.TypeMediaProjection)]
    class ScreenSharingService : Service, IConnectionStateNotification
    {
        /// <summary>
        /// ConnectionStateChanged forwards every host connection change, plus a Disconnected state
        /// raised here when the host stops.
        /// </summary>
        public event EventHandler<ConnectionStateEventArgs> ConnectionStateChanged;
        public event EventHandler<SharingStartedEventArgs> SharingStarted;
        public event EventHandler<SharingStoppedEventArgs> SharingStopped;
        /// <summary>
        /// Raised for the notification's stop action, a host stop request, OnMediaCallbackStop and
        /// the disconnect timer; the service does not stop itself on it, leaving the response to
        /// subscribers.
        /// </summary>
        public event EventHandler<EventArgs> UserRequestedStop;
        /// <summary>
        /// Fires only after both WaitForAppToStop and WaitForHostToStop are false.
        /// </summary>
        public event EventHandler<EventArgs> ServiceCanBeClosed;
        public event EventHandler<ServiceStoppedEventArgs> ServiceStopped;

        /// <summary>
        /// Values travel as int extras under EXTRA_COMMAND; a missing extra reads as 0, which is
        /// NONE and matches no case in OnStartCommand.
        /// </summary>
        public enum Commands { NONE = 0, START, USER_REQUESTED_STOP, STOP }

        public const string EXTRA_COMMAND = "COMMAND";
        /// <summary>
        /// Carries the intent returned by the screen-capture consent, later passed to
        /// GetMediaProjection.
        /// </summary>
        public const string EXTRA_PERMISSION = "PERMISSION";

        const int SERVICE_RUNNING_NOTIFICATION_ID = 123;
        const string NOTIFICATION_CHANNEL_ID = "com.brisarix.app.channel";
        const string ACTION_MAIN_ACTIVITY = "com.brisarix.app.action.MAIN_ACTIVITY";

        const ulong LOG_MASK = 2097152;

        /// <summary>
        /// Saved by the START command; StartScreenSharing and ConfigureEncoder need it to obtain
        /// the MediaProjection, so START must be handled first.
        /// </summary>
        private Intent SharingIntent { get; set; } = null;

        /// <summary>
        /// Created on the first bind and returned to every later client.
        /// </summary>
        private ScreenSharingServiceBinder ServiceBinder {get; set ; } = null;
        public SharingType CurrentSharingType { get; private set; }
        public SharingState CurrentSharingState { get; private set; }
        public bool ServiceStarted { get; private set; }
        public System.Exception ServiceError { get; private set; }

        private static string VIDEO_MIME_TYPE = MediaFormat.MimetypeVideoAvc;
        private static int FORCE_KEYFRAME_EVERY_MS = 3000;
        /// <summary>
        /// Seconds between I-frames, written to KeyIFrameInterval each time the encoder is
        /// configured.
        /// </summary>
        private static int KEY_FRAME_INTERVAL = 10;

        Host.MobileHost Host;
        Host.RCApplication RCApp;

        private MediaCodec VideoEncoder;
        private MediaCodec.BufferInfo VideoBufferInfo;
        private Surface InputSurface;
        private VirtualDisplay CurrentVirtualDisplay;

        private ScreenParameters CurrentScreenParameters;

        /// <summary>
        /// Last codec-config buffer the encoder produced, with its timestamp and flags, captured in
        /// DrainEncoder.
        /// </summary>
        private byte[] CodecConfigFrame;
        private long CodecConfigFramePresentationTimeUs;
        private MediaCodecBufferFlags CodecConfigFrameFlags;
        /// <summary>
        /// Set by the two restart-outgoing events or by an encoder state error; makes the next
        /// ConfigureEncoder call rebuild the encoder from fresh screen parameters, and is cleared
        /// there.
        /// </summary>
        bool ResetEncodersAndResendScreenParameters;

        bool StopScreenSharingCalled;
        /// <summary>
        /// Set when StopScreenSharing finds a live encoder; tells DrainEncoder and
        /// Host_RCApplicationStopped to release everything, projection included, and stop the host
        /// instead of keeping capture ready for another viewer.
        /// </summary>
        bool StopHostRequested;
        ScreenOrientation LastScreenOrientation = ScreenOrientation.Unspecified;

        DateTime LastKeyFrameTime = DateTime.MinValue;
        /// <summary>
        /// True between asking RCApp to restart the outgoing stream and the restart event; while
        /// set, ConfigureEncoder returns early on a screen change without asking again.
        /// </summary>
        bool WaitingForRestartOfOutgoingStream = false;
        PacketVideoData SingleVideoPacket;  // non null if BatchOfVideoPackets is null
        PacketVideoDataBatch BatchOfVideoPackets;    // non null if SingleVideoPacket is null

        /// <summary>
        /// WaitForAppToStop is true from RCApplicationStarted to RCApplicationStopped,
        /// WaitForHostToStop from StartHost to HostStopped; both must be false before the service
        /// may be closed.
        /// </summary>
        bool WaitForAppToStop;
        bool WaitForHostToStop;

        /// <summary>
        /// Held only when the PreventSleep setting is on when START is handled; released by STOP.
        /// </summary>
        PowerManager.WakeLock WakeLock {get; set;} = null;

        /// <summary>
        /// One-shot timer that raises UserRequestedStop when nobody connects, or all viewers leave,
        /// within the configured minutes.
        /// </summary>
        System.Timers.Timer StopSharingAfterTimer { get; set; } = null;
        /// <summary>
        /// Chooses which timeout SetStopSharingAfterTimer uses; cleared for each new host and set
        /// when a viewer's application starts.
        /// </summary>
        bool ViewerDidConnect { get; set; } = false;

        /// <summary>
        /// Guards against signalling end-of-stream twice to the same encoder; ConfigureEncoder
        /// clears it when it starts a new one.
        /// </summary>
        bool SignalEndOfInputStreamSet = false;

        PrxLog.InstanceLogger instanceLogger = null;

        /// <summary>
        /// Created on first use and bound to this instance.
        /// </summary>
        PrxLog.InstanceLogger Log
        {
            get
            {
                if (this.instanceLogger == null)
                    this.instanceLogger = new PrxLog.InstanceLogger(DebugLogger.Log, this);
                return this.instanceLogger;
            }
        }

        /// <summary>
        /// Both start as None; OnCreate moves the state to ServiceStarting.
        /// </summary>
        public ScreenSharingService()
        {
            this.CurrentSharingState = SharingState.None;
            this.CurrentSharingType = SharingType.None;
        }

        /// <summary>
        /// Marks ServiceStarting before base.OnCreate; a START command later moves it to
        /// ServiceStarted.
        /// </summary>
        public override void OnCreate()
        {
            this.CurrentSharingState = SharingState.ServiceStarting;

            base.OnCreate();
            this.Log.WriteInfo(LOG_MASK, "OnCreate called in the Location Service");
        }

        /// <summary>
        /// Dispatches on the command extra. START stores the permission intent and, on Android 8.0
        /// and later, posts the ongoing notification, goes foreground, optionally takes a wake lock
        /// and arms the disconnect timer; below that it only logs, yet still marks the service
        /// started. STOP undoes the timer, wake lock and foreground state and stops the service.
        /// Any exception is logged and kept in ServiceError instead of escaping, and Sticky is
        /// returned in every case.
        /// </summary>
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            try
            { 
                ScreenSharingService.Commands command = (ScreenSharingService.Commands)intent.GetIntExtra(ScreenSharingService.EXTRA_COMMAND, 0);
                this.Log.WriteInfo(LOG_MASK, "OnStartCommand Called, with command: {0}", command);

                switch (command)
                {
                    case ScreenSharingService.Commands.START:
                        this.SharingIntent = (Intent)intent.GetParcelableExtra(ScreenSharingService.EXTRA_PERMISSION);

                        if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                        {
                            Android.App.Notification notification = new NotificationCompat.Builder(this, ScreenSharingService.NOTIFICATION_CHANNEL_ID)
                                .SetContentTitle(this.Resources.GetString(Resource.String.serviceInProgressTitle))
                                .SetContentText(this.Resources.GetString(Resource.String.serviceInProgressText))
                                .SetSmallIcon(Resource.Drawable.ic_screen_sharing_notification_icon)
                                .SetContentIntent(this.BuildIntentToShowMainActivity())
                                .SetOngoing(true)
                                .AddAction(this.BuildStopServiceAction())
                                .Build();

                            // register the channel to be able to show the notification as foreground (you can not show a background channel)
                            NotificationManager notificationManager = this.GetSystemService(Context.NotificationService) as NotificationManager;
                            // The channel is created on every START, before StartForeground refers
                            // to its id; Min importance keeps the notification quiet.
                            NotificationChannel notificationChannel = new NotificationChannel(ScreenSharingService.NOTIFICATION_CHANNEL_ID, "Screen Sharing", NotificationImportance.Min);
                            notificationManager.CreateNotificationChannel(notificationChannel);
                        
                            // start this service as foreground service; we don't want that the OS kill this service 
                            // if the user makes another task the foreground task
                            this.StartForeground(ScreenSharingService.SERVICE_RUNNING_NOTIFICATION_ID, notification);

                            // A full wake lock keeps the screen on while sharing; only the STOP
                            // command releases it.
                            if (MobileHost.MobileSettingsInstance.PreventSleep)
                            {
                                PowerManager powerManager = (PowerManager)this.GetSystemService(Context.PowerService);
                                this.WakeLock = powerManager.NewWakeLock(WakeLockFlags.Full, "Screen Sharing Lock"); 
                                this.WakeLock.Acquire();
                            }

                            // ViewerDidConnect is false unless a viewer's application has started,
                            // which selects the DisconnectIfNobodyConnectsAfter minutes.
                            this.SetStopSharingAfterTimer();
                        }
                        else
                        {
                            this.Log.WriteError(LOG_MASK, "OnStartCommand Wrong version of Android: {0}", Build.VERSION.SdkInt);
                        }

                        // Set here even when the version check failed and no foreground
                        // notification was posted.
                        this.ServiceStarted = true;
                        this.CurrentSharingState = SharingState.ServiceStarted;

                        break;

                    case ScreenSharingService.Commands.STOP:
                        // The timer is cancelled and the wake lock released before leaving
                        // foreground, so neither outlives the service; IsHeld avoids releasing a
                        // lock that was never acquired or is already released.
                        this.ResetStopSharingAfterTimer();

                        if (this.WakeLock !=null && this.WakeLock.IsHeld)
                            this.WakeLock.Release();

                        this.StopForeground(true);
                        this.StopSelf();
                        this.ServiceStarted = false;
                        break;

                    case ScreenSharingService.Commands.USER_REQUESTED_STOP:
                        this.UserRequestedStop?.Invoke(this, System.EventArgs.Empty);
                        break;

                }
            }
            catch (System.Exception ex)
            {
                this.Log.WriteError(LOG_MASK, "OnStartCommand Error: {0}.", ex.Message);
                this.ServiceError = ex;
            }

            // Sticky asks the system to recreate the service after it is killed.
            return StartCommandResult.Sticky;
        }

        /// <summary>
        /// Opens MainActivity from the notification; UpdateCurrent replaces the extras of an
        /// existing pending intent with request code 0, and Immutable keeps receivers from altering
        /// it.
        /// </summary>
        private PendingIntent BuildIntentToShowMainActivity()
        {
            Intent notificationIntent = new(this, typeof(MainActivity));
            notificationIntent.SetAction(ScreenSharingService.ACTION_MAIN_ACTIVITY);
            notificationIntent.SetFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTask);
            return PendingIntent.GetActivity(this, 0, notificationIntent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
        }
        
        /// <summary>
        /// Sends USER_REQUESTED_STOP back to this service, so tapping the action comes through
        /// OnStartCommand and raises UserRequestedStop.
        /// </summary>
        private NotificationCompat.Action BuildStopServiceAction()
        {
            Intent stopSpeakingIntent = new(this, this.GetType());
            stopSpeakingIntent.PutExtra(ScreenSharingService.EXTRA_COMMAND, (int)ScreenSharingService.Commands.USER_REQUESTED_STOP);
            PendingIntent stopSpeakingPendingIntent = PendingIntent.GetService(this, 0, stopSpeakingIntent, PendingIntentFlags.Immutable);
            NotificationCompat.Action.Builder builder = new(Android.Resource.Drawable.IcMediaPause, this.GetText(Resource.String.stopSharing), stopSpeakingPendingIntent);
            return builder.Build();
        }

        public override IBinder OnBind(Intent intent)
        {
            this.Log.WriteInfo(LOG_MASK, "Client now bound to ScreenSharingService");
            if (this.ServiceBinder == null)
                this.ServiceBinder = new ScreenSharingServiceBinder(this);
            return this.ServiceBinder;
        }

        public override bool OnUnbind(Intent intent)
        {
            this.Log.WriteInfo(LOG_MASK, "Client now unbound from ScreenSharingService");
            return base.OnUnbind(intent);
        }  

        /// <summary>
        /// Cancels the foreground notification by its id, records ServiceStopped and raises
        /// ServiceStopped.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            this.Log.WriteInfo(LOG_MASK, "Service has been terminated");

            NotificationManager manager = (NotificationManager)this.GetSystemService(NotificationService);
            manager.Cancel(ScreenSharingService.SERVICE_RUNNING_NOTIFICATION_ID);

            this.CurrentSharingState = SharingState.ServiceStopped;

            this.ServiceStopped?.Invoke(this, new ServiceStoppedEventArgs());
        }

        /// <summary>
        /// Obtained once and kept across encoder rebuilds; only ReleaseEncoders with its default
        /// argument stops it.
        /// </summary>
        private MediaProjection MediaProjection { get; set; } = null;
        private MediaCallback MediaCallback { get; set; } = null;

        /// <summary>
        /// Gets a MediaProjection from the saved permission intent if none exists yet and registers
        /// MediaCallback with it, then posts StartHost to the main looper. No video flows until the
        /// host's application raises OnStartOutgoing.
        /// </summary>
        public void StartScreenSharing()
        {
            this.Log.WriteInfo(LOG_MASK, "StartScreenSharing called");
            this.StopScreenSharingCalled = false;

            if (this.MediaProjection == null)
            {
                MediaProjectionManager mediaProjectionManager = (MediaProjectionManager)this.GetSystemService(Context.MediaProjectionService);
                // Result.Ok is passed as the result code together with the saved intent;
                // SharingIntent is still null if no START command has been handled.
                this.MediaProjection = mediaProjectionManager.GetMediaProjection((int)Result.Ok, this.SharingIntent);
                this.MediaCallback = new MediaCallback(this);
                this.MediaProjection.RegisterCallback(this.MediaCallback, null);
            }

            using (Handler handler = new Handler(Looper.MainLooper))
            {
                handler.Post(() => { this.StartHost(); } );
            }
        }

        /// <summary>
        /// Returns true only when nothing remains to wait for. With a live encoder it signals
        /// end-of-stream and returns false at once; DrainEncoder then sees EndOfStream and, since
        /// StopHostRequested is set, releases everything, stops the host and fires
        /// ServiceCanBeClosed. Without an encoder, or when signalling throws, it stops the host
        /// directly and returns whether both wait flags are already clear; if not, callers wait for
        /// ServiceCanBeClosed.
        /// </summary>
        public bool StopScreenSharing()
        {
            this.Log.WriteInfo(LOG_MASK, "StopScreenSharing called");

            this.StopScreenSharingCalled = true;

            if (this.VideoEncoder != null)
            {
                try
                {
                    // notify the Encoder to finish, ignored if state is not Executing 
                    this.Log.WriteInfo(LOG_MASK, "We have live Encoder. Signal EOF to it and wait for it to close the Host.");
                    this.StopHostRequested = true;
                    if (!this.SignalEndOfInputStreamSet)
                    {
                        this.SignalEndOfInputStreamSet = true;
                        this.VideoEncoder.SignalEndOfInputStream();
                    }
                    return false;
                }
                catch (System.Exception ex)
                {
                    this.Log.WriteError(LOG_MASK, "VideoEncoder.SignalEndOfInputStream() Error: {0}.", ex.Message);
                    this.ReleaseEncoders();
                    this.StopHost();
                }
            }
            else
            {
                this.StopHost();
            }

            return (!this.WaitForAppToStop && !this.WaitForHostToStop);
        }

        /// <summary>
        /// Deinitializes any previous host, then creates a new MobileHost, subscribes to its events
        /// and initializes it for Android. WaitForHostToStop stays true until HostStopped arrives.
        /// </summary>
        private void StartHost()
        {
            this.Log.WriteInfo(LOG_MASK, "StartHost called");

            this.StopHost();

            this.ViewerDidConnect = false;
            this.StopHostRequested = false;
            this.Host = new Host.MobileHost(ScreenSharingMgr.Current.PlatformServices);
            this.Host.RCApplicationStarted += this.Host_RCApplicationStarted;
            this.Host.RCApplicationStopped += this.Host_RCApplicationStopped;
            this.Host.ConnectionStateChanged += this.Host_ConnectionStateChanged;
            this.Host.StopHostInstance += this.Host_StopHostInstance;
            this.Host.HostStopped += this.Host_HostStopped;

            this.Host.Initialize(Proxy.Mono.Common.Host.HostServerPlatform.Android, true);
            this.WaitForHostToStop = true;
        }

        /// <summary>
        /// Only asks the host to deinitialize; the field is cleared and the handlers detached
        /// later, in Host_HostStopped.
        /// </summary>
        private void StopHost()
        {
            this.Log.WriteInfo(LOG_MASK, "StopHost called");

            if (this.Host != null)
            {
                this.Host.Deinitialize();
            }
        }

        /// <summary>
        /// Called from each path that clears a wait flag, so whichever path clears the last flag
        /// raises the event.
        /// </summary>
        private void CheckAndFireServiceCanBeClosed()
        {
            if (!this.WaitForAppToStop && !this.WaitForHostToStop)
            {
                this.Log.WriteInfo(LOG_MASK, "CheckAndFireServiceCanBeClosed Firing ServiceCanBeClosed event.");
                this.ServiceCanBeClosed?.Invoke(this, EventArgs.Empty);
            }
        }

        private void Host_ConnectionStateChanged(object sender, ConnectionStateEventArgs e)
        {
            this.Log.WriteInfo(LOG_MASK, "Host_ConnectionStateChanged State: {0}, Error: {1}", e.State, e.Error);
            this.ConnectionStateChanged?.Invoke(this, e);
        }

        /// <summary>
        /// A viewer's application started: cancels the disconnect timer, records that a viewer
        /// connected and subscribes to the application's events; its OnStartOutgoing later starts
        /// MainLoop.
        /// </summary>
        private void Host_RCApplicationStarted(object sender, Host.RCApplicationStartedEventArgs e)
        {
            this.Log.WriteInfo(LOG_MASK, "Host_RCApplicationStarted Peer: {0}", e.RCApp.PeerDisplayName);

            this.ResetStopSharingAfterTimer();
            this.ViewerDidConnect = true;
            this.WaitForAppToStop = true;

            this.RCApp = e.RCApp;
            this.RCApp.OnIncompatibleVersion += this.RCApp_OnIncompatibleVersion;
            this.RCApp.OnApplicationError += this.RCApp_OnApplicationError;
            this.RCApp.OnStartOutgoing += this.RCApp_OnStartOutgoing;
            this.RCApp.OnRestartOutgoing += this.RCApp_OnRestartOutgoing;
            this.RCApp.OnInternalRestartOutgoing += this.RCApp_OnInternalRestartOutgoing;
        }

        /// <summary>
        /// Detaches the application's handlers. When a stop was requested it tears down encoder,
        /// projection and host at once; otherwise it signals end-of-stream so DrainEncoder's last
        /// pass releases only the encoder and keeps the projection and virtual display for a later
        /// viewer. The timer is then re-armed with the all-viewers-left timeout, since
        /// ViewerDidConnect is now true.
        /// </summary>
        private void Host_RCApplicationStopped(object sender, Host.RCApplicationStoppedEventArgs e)
        {
            this.Log.WriteInfo(LOG_MASK, "Host_RCApplicationStopped Called.");

            this.WaitForAppToStop = false;
            this.RCApp.OnIncompatibleVersion -= this.RCApp_OnIncompatibleVersion;
            this.RCApp.OnApplicationError -= this.RCApp_OnApplicationError;
            this.RCApp.OnStartOutgoing -= this.RCApp_OnStartOutgoing;
            this.RCApp.OnRestartOutgoing -= this.RCApp_OnRestartOutgoing;
            this.RCApp.OnInternalRestartOutgoing -= this.RCApp_OnInternalRestartOutgoing;

            if (this.StopHostRequested)
            {
                this.ReleaseEncoders();
                this.StopHost();
                this.CheckAndFireServiceCanBeClosed();
            }
            else
            {
                if (this.VideoEncoder != null)
                {
                    // notify the Encoder to finish, ignored if state is not Executing 
                    try
                    {
                        this.Log.WriteInfo(LOG_MASK, "Host_RCApplicationStopped We have live Encoder. Signal EOF to it and wait for it to close the Host.");
                        if (!this.SignalEndOfInputStreamSet)
                        {
                            this.SignalEndOfInputStreamSet = true;
                            this.VideoEncoder.SignalEndOfInputStream();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        this.Log.WriteError(LOG_MASK, "Host_RCApplicationStopped VideoEncoder.SignalEndOfInputStream() Error: {0}.", ex.Message);
                        this.ReleaseEncoders();
                    }
                }
            }
            this.CurrentSharingState = SharingState.SharingStopped;
            this.SharingStopped?.Invoke(this, new SharingStoppedEventArgs());

            // In the stop-requested branch CheckAndFireServiceCanBeClosed has already run, so it
            // is called here only for the other branch.
            if (!this.StopHostRequested)
                this.CheckAndFireServiceCanBeClosed();
            this.SetStopSharingAfterTimer();
        }

        /// <summary>
        /// Both this and the error handler stop the application on the main looper, the same thread
        /// that runs MainLoop.
        /// </summary>
        private void RCApp_OnIncompatibleVersion(object sender, EventArgs e)
        {
            this.Log.WriteInfo(LOG_MASK, "RCApp_OnIncompatibleVersion called.");

            using (Handler handler = new Handler(Looper.MainLooper))
            {
                handler.Post(() => { this.RCApp.Stop(); });
            }
        }

        private void RCApp_OnApplicationError(object sender, Host.RCAppErrorEventArgs e)
        {
            this.Log.WriteInfo(LOG_MASK, "RCApp_OnApplicationError called.");

            using (Handler handler = new Handler(Looper.MainLooper))
            {
                handler.Post(() => { this.RCApp.Stop(); });
            }
        }

        /// <summary>
        /// Starts the capture loop on the main looper with firstTime true, so SharingStarted is
        /// raised after the first configuration.
        /// </summary>
        private void RCApp_OnStartOutgoing(object sender, EventArgs e)
        {
            this.Log.WriteInfo(LOG_MASK, "RCApp_OnStartOutgoing called.");

            using (Handler handler = new Handler(Looper.MainLooper))
            {
                handler.Post(() => { this.MainLoop(true); } );
            }
        }

        /// <summary>
        /// Both restart events only set flags; the next MainLoop pass sees
        /// ResetEncodersAndResendScreenParameters and rebuilds the encoder, whose new output format
        /// then leads DrainEncoder to send a fresh video descriptor.
        /// </summary>
        private void RCApp_OnRestartOutgoing(object sender, EventArgs e)
        {
            this.Log.WriteInfo(LOG_MASK, "RCApp_OnRestartOutgoing called.");

            this.ResetEncodersAndResendScreenParameters = true;
            this.WaitingForRestartOfOutgoingStream = false;
        }

        private void RCApp_OnInternalRestartOutgoing(object sender, EventArgs e)
        {
            this.Log.WriteInfo(LOG_MASK, "RCApp_OnInternalRestartOutgoing called.");

            this.ResetEncodersAndResendScreenParameters = true;
            this.WaitingForRestartOfOutgoingStream = false;
        }

        /// <summary>
        /// True until ConfigureEncoder finishes building an encoder, and set again while waiting
        /// for an outgoing-stream restart; while true, MainLoop only reschedules itself.
        /// </summary>
        bool SkipDrainEncoder = true;

        /// <summary>
        /// One step of the capture loop on the main looper: configure or reconfigure the encoder,
        /// then drain it; DrainEncoder reposts MainLoop after 30 ms unless the stream ended. Any
        /// exception releases everything and stops the host, and the loop ends because nothing
        /// reposts it.
        /// </summary>
        private void MainLoop(bool firstTime)
        {
            try
            {
                this.ConfigureEncoder();

                if (firstTime)
                {
                    this.CurrentSharingState = SharingState.SharingStarted;
                    this.SharingStarted?.Invoke(this, new SharingStartedEventArgs(SharingType.ScreenSharing));
                }

                if (!this.SkipDrainEncoder)
                {
                    this.DrainEncoder();
                }
                else
                {
                    // Just skip encoding, as there was a problem on the last loop. We will retry encoding after a while.
                    using (Handler handler = new Handler(Looper.MainLooper))
                    {
                        handler.PostDelayed(() => { this.MainLoop(false); }, 30);
                    }
                }
            }
            catch (System.Exception ex)
            {
                this.Log.WriteError(LOG_MASK, "MainLoop Exception: " + ex.Message);
                this.ReleaseEncoders();
                this.StopHost();
            }
        }

        /// <summary>
        /// The host's stop request is handled like the notification's stop action:
        /// UserRequestedStop is posted to the main looper.
        /// </summary>
        private void Host_StopHostInstance(object sender, EventArgs e)
        {
            this.Log.WriteInfo(LOG_MASK, "Host_StopHostInstance called");
            using (Handler handler = new Handler(Looper.MainLooper))
            {
                handler.Post(() => { this.UserRequestedStop?.Invoke(this, System.EventArgs.Empty); } );
            }
        }

        /// <summary>
        /// Clears the host wait flag, detaches and drops the host, reports Disconnected to
        /// listeners, then checks whether the service can close.
        /// </summary>
        private void Host_HostStopped(object sender, EventArgs e)
        {
            this.Log.WriteInfo(LOG_MASK, "Host_HostStopped called");

            this.WaitForHostToStop = false;
            this.Host.RCApplicationStarted -= this.Host_RCApplicationStarted;
            this.Host.RCApplicationStopped -= this.Host_RCApplicationStopped;
            this.Host.ConnectionStateChanged -= this.Host_ConnectionStateChanged;
            this.Host.StopHostInstance -= this.Host_StopHostInstance;
            this.Host.HostStopped -= this.Host_HostStopped;
            this.Host = null;

            this.ConnectionStateChanged?.Invoke(this, new ConnectionStateEventArgs(ConnectionState.Disconnected));

            this.CheckAndFireServiceCanBeClosed();
        }

        /// <summary>
        /// Handled like a user stop: UserRequestedStop is posted to the main looper for subscribers
        /// to act on.
        /// </summary>
        public void OnMediaCallbackStop()
        {
            using (Handler handler = new Handler(Looper.MainLooper))
            {
                handler.Post(() => { this.UserRequestedStop?.Invoke(this, System.EventArgs.Empty); } );
            }
        }

        /// <summary>
        /// If the display changed and no reset is pending, asks RCApp once to restart the outgoing
        /// stream and pauses draining; the restart event later sets the reset flag. If no
        /// parameters are in use yet or a reset is pending, it rebuilds the encoder and points the
        /// virtual display at the new input surface. If nothing changed, it does nothing.
        /// </summary>
        private void ConfigureEncoder()
        {
            // Recreated here after a full ReleaseEncoders has stopped and cleared it.
            if (this.MediaProjection == null)
            {
                MediaProjectionManager mediaProjectionManager = (MediaProjectionManager)this.GetSystemService(Context.MediaProjectionService);
                this.MediaProjection = mediaProjectionManager.GetMediaProjection((int)Result.Ok, this.SharingIntent);
            }

            ScreenParameters newScreenParameters = this.GetScreenParameters();

            // Throwing lets MainLoop's catch release the encoders and stop the host.
            if (!newScreenParameters.Initialized && !this.CurrentScreenParameters.Initialized)
            {
                throw new System.Exception("Can't read screen configuration.");
            }

            if (CurrentScreenParameters.Initialized && !CurrentScreenParameters.Equals(newScreenParameters) && !this.ResetEncodersAndResendScreenParameters)
            {
                if (this.WaitingForRestartOfOutgoingStream)
                    return;

                this.Log.WriteInfo(LOG_MASK, string.Format("ConfigureEncoder Screen Parameters changed: {0}x{1} - {2}dpi - {3}. Restarting outgoing stream.", 
                    newScreenParameters.Width, newScreenParameters.Height, newScreenParameters.DensityDpi, newScreenParameters.Orientation));

                this.WaitingForRestartOfOutgoingStream = true;
                this.SkipDrainEncoder = true;
                this.RCApp.RestartOutgoingStream();
                return;
            }

            // ReleaseEncoders(false) also marks CurrentScreenParameters uninitialized; the
            // assignment below then stores the new values.
            if (!CurrentScreenParameters.Initialized || this.ResetEncodersAndResendScreenParameters)
            {
                this.Log.WriteInfo(LOG_MASK, string.Format("ConfigureEncoder Got new Screen Parameters: {0}x{1} - {2}dpi - {3}", 
                    newScreenParameters.Width, newScreenParameters.Height, newScreenParameters.DensityDpi, newScreenParameters.Orientation));
                this.ResetEncodersAndResendScreenParameters = false;

                if (CurrentScreenParameters.Initialized)
                {
                    this.Log.WriteInfo(LOG_MASK, "ConfigureEncoder Releasing previous encoder's configuration.");
                    this.ReleaseEncoders(false);
                }

                this.CurrentScreenParameters = newScreenParameters;
                VideoSettings videoSettings = MobileHost.MobileSettingsInstance.VideoSettings;

                this.VideoBufferInfo = new MediaCodec.BufferInfo();

                // The encoder gets the even adjusted sizes, e.g. 1081x2400 becomes 1082x2400,
                // while the virtual display keeps the raw size.
                MediaFormat mediaFormat = MediaFormat.CreateVideoFormat(ScreenSharingService.VIDEO_MIME_TYPE, this.CurrentScreenParameters.AdjustedWidth, this.CurrentScreenParameters.AdjustedHeight);
                mediaFormat.SetInteger(MediaFormat.KeyColorFormat, (int)MediaCodecCapabilities.Formatsurface);
                mediaFormat.SetInteger(MediaFormat.KeyBitRate, VideoSettingsConversions.VideoBitrateToValue(videoSettings.Bitrate));
                mediaFormat.SetInteger(MediaFormat.KeyFrameRate, videoSettings.FrameRate);
                // The value is in microseconds: at 30 fps, 1000000 / 30 = 33333, so on a still
                // screen the surface-input encoder repeats the last frame after about one frame
                // time.
                mediaFormat.SetLong("repeat-previous-frame-after", (long)(1000000 / videoSettings.FrameRate));
                mediaFormat.SetInteger(MediaFormat.KeyIFrameInterval, ScreenSharingService.KEY_FRAME_INTERVAL); // seconds between I-frames

                this.VideoEncoder = MediaCodec.CreateEncoderByType(ScreenSharingService.VIDEO_MIME_TYPE);
                this.VideoEncoder.Configure(mediaFormat, null, null, Android.Media.MediaCodecConfigFlags.Encode);
                // The input surface must be created after Configure and before Start, as
                // MediaCodec's surface-input mode requires.
                this.InputSurface = this.VideoEncoder.CreateInputSurface();
                this.VideoEncoder.Start();
                this.SignalEndOfInputStreamSet = false;

                // The virtual display outlives encoder rebuilds: it is created once, then resized
                // and given each new input surface.
                if (CurrentVirtualDisplay == null)
                {
                    this.CurrentVirtualDisplay = this.MediaProjection.CreateVirtualDisplay("Recording Display",
                        this.CurrentScreenParameters.Width,
                        this.CurrentScreenParameters.Height,
                        this.CurrentScreenParameters.DensityDpi,
                        DisplayFlags.None,
                        this.InputSurface,
                        null,
                        null);
                }
                else
                {
                    this.CurrentVirtualDisplay.Resize(this.CurrentScreenParameters.Width, this.CurrentScreenParameters.Height, this.CurrentScreenParameters.DensityDpi);
                    this.CurrentVirtualDisplay.Surface = this.InputSurface;
                }

                this.SkipDrainEncoder = false;
            }
        }

        /// <summary>
        /// Pulls every ready output buffer without blocking (timeout 0), copies each into a packet
        /// and sends them as one batch at the end of the pass. A format change first flushes
        /// pending packets and then sends the video descriptor with the codec-specific data. A null
        /// buffer or EndOfStream ends capture; otherwise the next MainLoop is posted after 30 ms.
        /// </summary>
        private void DrainEncoder()
        {
            bool stopProcessingInputSurface = false;
            while (true)
            {               
                int result = -1;
                try
                {
                    // An IllegalStateException leaves result at -1, the value of TryAgainLater, so
                    // the pass ends and the next pass rebuilds the encoder through the reset flag.
                    result = this.VideoEncoder.DequeueOutputBuffer(this.VideoBufferInfo, 0);
                }
                catch (Java.Lang.IllegalStateException)
                {
                    this.ResetEncodersAndResendScreenParameters = true;
                }

                if (result == (int)MediaCodecInfoState.TryAgainLater)
                    break;

                if (result == (int)MediaCodecInfoState.OutputFormatChanged)
                {
                    this.Log.WriteInfo(LOG_MASK, "Got: MediaCodecInfoState.OutputFormatChanged");
                    MediaFormat newFormat = this.VideoEncoder.OutputFormat;
                    string[] supportedTypes = this.VideoEncoder.CodecInfo.GetSupportedTypes();
                    foreach (string type in supportedTypes)
                    {
                        MediaCodecInfo.CodecCapabilities capabilities = this.VideoEncoder.CodecInfo.GetCapabilitiesForType(type);
                        this.Log.WriteInfo(LOG_MASK, "DrainEncoder Supported Type: {0}, MIME type: {1}", 
                        type, capabilities.MimeType);
                        foreach (MediaCodecInfo.CodecProfileLevel level in capabilities.ProfileLevels)
                        {
                        
                            this.Log.WriteInfo(LOG_MASK, "DrainEncoder Supported Profile: {0}, Level: {1}", level.Profile.ToString(), level.Level.ToString());
                        }
                    }

                    this.Log.WriteInfo(LOG_MASK, "DrainEncoder SPS: " + ScreenSharingService.GetEncoderParameterForLog(this.VideoEncoder, "csd-0"));
                    this.Log.WriteInfo(LOG_MASK, "DrainEncoder PPS: " + ScreenSharingService.GetEncoderParameterForLog(this.VideoEncoder, "csd-1"));

                    // Sent first so that packets produced before the format change reach RCApp
                    // ahead of the new descriptor.
                    this.SendVideoDataBatch();

                    VideoSettings videoSettings = MobileHost.MobileSettingsInstance.VideoSettings;
                    this.Log.WriteInfo(LOG_MASK, "DrainEncoder Sending PacketVideoDescriptor(Media: {0}, Stream ID: {1}, Screen: {2}x{3}, Frame Rate: {4}, Codec: {5}, Pixel Format: {6})", 
                        MediaType.Video, 0, 
                        this.CurrentScreenParameters.AdjustedWidth,
                        this.CurrentScreenParameters.AdjustedHeight,
                        videoSettings.FrameRate, 
                        CodecID.H264,
                        CodecPixelFormat.YUV420p);
                    // The descriptor always states stream 0 and Landscape; its size is the
                    // even-adjusted one the encoder was configured with.
                    this.RCApp.SendVideoParameters(new PacketVideoDescriptor(
                            MediaType.Video, 
                            0,
                            0,
                            0,
                            0,
                            this.CurrentScreenParameters.AdjustedWidth, 
                            this.CurrentScreenParameters.AdjustedHeight, 
                            VideoOrientation.Landscape,
                            videoSettings.FrameRate,
                            CodecID.H264,
                            ScreenSharingService.GetEncoderParameter(this.VideoEncoder, "csd-0"),
                            ScreenSharingService.GetEncoderParameter(this.VideoEncoder, "csd-1")));
                }
                else if (result < 0)
                {
                    // Other negative codes are logged and skipped; the loop goes on dequeuing.
                    this.Log.WriteError(LOG_MASK, "DrainEncoder Got: Unknown BufferIndex: {0}", result);
                }
                else
                {
                    using (Java.Nio.ByteBuffer outBuffer = this.VideoEncoder.GetOutputBuffer(result))
                    {
                        if (outBuffer == null)
                        {
                            stopProcessingInputSurface = true;
                            break;
                        }

                        // Only the bytes from Offset to Offset + Size belong to this buffer;
                        // zero-size buffers are released without sending anything.
                        if (this.VideoBufferInfo.Size != 0)
                        {
                            outBuffer.Position(this.VideoBufferInfo.Offset);
                            outBuffer.Limit(this.VideoBufferInfo.Offset + this.VideoBufferInfo.Size);

                            byte[] data = new byte[this.VideoBufferInfo.Size];
                            outBuffer.Get(data, 0, this.VideoBufferInfo.Size);

                            // Codec-config buffers are stored and also sent like ordinary frames.
                            if ((this.VideoBufferInfo.Flags & MediaCodecBufferFlags.CodecConfig) != 0)
                            {                             
                                this.Log.WriteDebug(LOG_MASK, "DrainEncoder Got: Config Frame");
                                this.CodecConfigFrame = data;
                                this.CodecConfigFramePresentationTimeUs = this.VideoBufferInfo.PresentationTimeUs;
                                this.CodecConfigFrameFlags = this.VideoBufferInfo.Flags;

                                // The codec's buffer flags are cast through short into the
                                // packet's media flags.
                                this.AddVideoDataToBatch(new PacketVideoData(0, (PacketVideoData.MediaFlags)(short)this.VideoBufferInfo.Flags, this.VideoBufferInfo.PresentationTimeUs, 0, data));
                            }
                            else
                            {
                                try
                                {
                                    if ((this.VideoBufferInfo.Flags & MediaCodecBufferFlags.KeyFrame) != 0)
                                    {
                                        this.LastKeyFrameTime = DateTime.Now;
                                    }

                                    this.AddVideoDataToBatch(new PacketVideoData(0, (PacketVideoData.MediaFlags)(short)this.VideoBufferInfo.Flags, this.VideoBufferInfo.PresentationTimeUs, 0, data));
                                }
                                catch (System.Exception ex)
                                {
                                    this.Log.WriteError(LOG_MASK, "DrainEncoder Can't send vide frames to the server, stopping processing. Exception: {0}.", ex.Message);
                                    // A failed add marks the stream to stop but still releases
                                    // this buffer and keeps draining this pass.
                                    stopProcessingInputSurface = true;
                                }
                            }
                        }
                    }

                    // Each dequeued index is handed back to the codec without rendering.
                    this.VideoEncoder.ReleaseOutputBuffer(result, false);
                    if ((this.VideoBufferInfo.Flags & MediaCodecBufferFlags.EndOfStream) != 0)
                    {
                        stopProcessingInputSurface = true;
                        break;
                    }
                }
            }

            // Sends whatever accumulated, including after a break out of the loop.
            this.SendVideoDataBatch();

            if (stopProcessingInputSurface)
            {
                // Stop Processing requested by encoder.
                this.Log.WriteInfo(LOG_MASK, "DrainEncoder Got: Stop Processing");
                
                // StopHostRequested decides between a full teardown with host stop and keeping the
                // projection for a later viewer.
                if (this.StopHostRequested)
                {
                    this.ReleaseEncoders();
                    this.StopHost();
                    this.CheckAndFireServiceCanBeClosed();
                }
                else
                {
                    this.ReleaseEncoders(false);
                }
            }
            else
            {
                // 30 milisecond is the max time that should not take to drain one buffer
                using (Handler handler = new Handler(Looper.MainLooper))
                {
                    handler.PostDelayed(() => { this.MainLoop(false); }, 30);
                }
            }
        }

        /// <summary>
        /// Stops and releases the encoder, detaches and releases the input surface, and marks the
        /// screen parameters uninitialized so the next ConfigureEncoder rebuilds. With
        /// stopMediaProjection true, the default, it also releases the virtual display and stops
        /// the projection; false keeps both for reuse.
        /// </summary>
        private void ReleaseEncoders(bool stopMediaProjection = true)
        {
            this.Log.WriteInfo(LOG_MASK, "ReleaseEncoders called stopMediaProjection: {0}", stopMediaProjection);

            if (this.VideoEncoder != null)
            {
                try
                {
                    // Stop throws IllegalStateException when the codec is not executing; that is
                    // ignored and Release in finally still runs.
                    this.VideoEncoder.Stop();
                }
                catch (Java.Lang.IllegalStateException) 
                {
                }
                finally
                {
                    this.VideoEncoder.Release();
                }

                this.VideoEncoder = null;
            }

            if (this.CurrentVirtualDisplay != null)
            {
                // Detached before the input surface is released, so the display no longer renders
                // into it.
                this.CurrentVirtualDisplay.Surface = null;
            }

            if (this.InputSurface != null)
            {
                this.InputSurface.Release();
                this.InputSurface = null;
            }

            this.CurrentScreenParameters = new ScreenParameters();      // set as not initialized

            if (stopMediaProjection)
            {
                if (this.CurrentVirtualDisplay != null)
                {
                    this.CurrentVirtualDisplay.Release();
                    this.CurrentVirtualDisplay = null;
                }

                if (this.MediaProjection != null)
                {
                    this.MediaProjection.Stop();
                    this.MediaProjection = null;
                }

                this.MediaCallback = null;
            }
        }

        /// <summary>
        /// Snapshot of the display used to detect changes. Initialized is true only when built
        /// through the constructor; default(ScreenParameters), as set by ReleaseEncoders, has it
        /// false.
        /// </summary>
        private struct ScreenParameters
        {
            public int Width;
            public int Height;
            public int DensityDpi;
            public ScreenOrientation Orientation;
            public readonly bool Initialized;
            public int AdjustedWidth;
            public int AdjustedHeight;

            public ScreenParameters(int width, int height, int densityDpi, ScreenOrientation orientation)
            {
                this.Width = width;
                this.Height = height;
                this.DensityDpi = densityDpi;
                this.Orientation = orientation;
                this.Initialized = true;

                // Odd sizes round up to the next even number: 1081 becomes 1082, while 1080 stays
                // 1080.
                this.AdjustedWidth = (this.Width % 2 != 0) ? this.Width + 1 : this.Width;
                this.AdjustedHeight = (this.Height % 2 != 0) ? this.Height + 1 : this.Height;
            }

            public override bool Equals(object obj)
            {
                return obj is ScreenParameters && this.Equals((ScreenParameters)obj);
            }

            /// <summary>
            /// Two uninitialized values are equal whatever their fields; otherwise raw width,
            /// height, density and orientation must all match. The adjusted sizes are not compared,
            /// as they follow from the raw ones.
            /// </summary>
            public bool Equals(ScreenParameters p)
            {
                return (!this.Initialized && !p.Initialized) ||
                       (this.Initialized == p.Initialized && 
                        this.Width == p.Width && 
                        this.Height == p.Height && 
                        this.DensityDpi == p.DensityDpi &&
                        this.Orientation == p.Orientation);
            }

            /// <summary>
            /// XOR of the compared fields, so values that are equal with all fields set hash alike.
            /// </summary>
            public override int GetHashCode()
            {
                return this.Width ^ this.Height ^ this.DensityDpi ^ (int)this.Orientation;
            }

            public static bool operator ==(ScreenParameters lhs, ScreenParameters rhs)
            {
                return lhs.Equals(rhs);
            }

            public static bool operator !=(ScreenParameters lhs, ScreenParameters rhs)
            {
                return !lhs.Equals(rhs);
            }
        }

        /// <summary>
        /// Maps the default display's rotation and metrics to a ScreenOrientation. The first test
        /// is true when the display is taller than wide at rotation 0 or 180, or wider than tall at
        /// 90 or 270, meaning the natural orientation is portrait. A phone at Rotation90 reporting
        /// 2400x1080 takes the first branch and gets Landscape; a tablet at Rotation90 reporting
        /// 1200x1920 takes the second and gets Portrait.
        /// </summary>
        private ScreenParameters GetScreenParameters()
        {
            ScreenOrientation orientation = ScreenOrientation.Unspecified;
            using (IWindowManager manager = Application.Context.GetSystemService(Context.WindowService).JavaCast<IWindowManager>())
            {
                SurfaceOrientation rotation = manager.DefaultDisplay.Rotation;
                DisplayMetrics displayMetrics = new DisplayMetrics();
                manager.DefaultDisplay.GetMetrics(displayMetrics);

                if (((rotation == SurfaceOrientation.Rotation0 || rotation == SurfaceOrientation.Rotation180) && displayMetrics.HeightPixels > displayMetrics.WidthPixels) ||
                    ((rotation == SurfaceOrientation.Rotation90 || rotation == SurfaceOrientation.Rotation270) && displayMetrics.WidthPixels > displayMetrics.HeightPixels))
                {
                    // portrait
                    switch (rotation)
                    {
                        case SurfaceOrientation.Rotation0:
                            orientation = ScreenOrientation.Portrait;
                            break;
                        case SurfaceOrientation.Rotation90:
                            orientation = ScreenOrientation.Landscape;
                            break;
                        case SurfaceOrientation.Rotation180:
                            orientation = ScreenOrientation.ReversePortrait;
                            break;
                        case SurfaceOrientation.Rotation270:
                            orientation = ScreenOrientation.ReverseLandscape;
                            break;
                        default:
                            orientation = ScreenOrientation.Portrait;
                            break;
                    }
                }
                else
                {
                    // landscape
                    switch (rotation)
                    {
                        case SurfaceOrientation.Rotation0:
                            orientation = ScreenOrientation.Landscape;
                            break;
                        case SurfaceOrientation.Rotation90:
                            orientation = ScreenOrientation.Portrait;
                            break;
                        case SurfaceOrientation.Rotation180:
                            orientation = ScreenOrientation.ReverseLandscape;
                            break;
                        case SurfaceOrientation.Rotation270:
                            orientation = ScreenOrientation.ReversePortrait;
                            break;
                        default:
                            orientation = ScreenOrientation.Landscape;
                            break;
                    }
                }

                // A rotation changes the orientation and the current-rotation metrics, so the
                // result no longer equals the stored parameters and ConfigureEncoder starts a
                // stream restart.
                return new ScreenParameters(displayMetrics.WidthPixels, displayMetrics.HeightPixels, (int)displayMetrics.DensityDpi, orientation);
            }
        }

        /// <summary>
        /// Drops the first four bytes of the named codec-specific buffer and Base64-encodes the
        /// rest on one line for logging; GetEncoderParameter returns the whole buffer instead.
        /// </summary>
        private static string GetEncoderParameterForLog(MediaCodec encoder, string csd)
        {
            MediaFormat newFormat = encoder.OutputFormat;
            Java.Nio.ByteBuffer codecBuffer = newFormat.GetByteBuffer(csd);

            byte[] codecData = new byte[codecBuffer.Capacity() - 4];
            codecBuffer.Position(4);
            codecBuffer.Get(codecData, 0, codecData.Length);

            return Android.Util.Base64.EncodeToString(codecData, 0, codecData.Length, Android.Util.Base64Flags.NoWrap);
        }
        
        /// <summary>
        /// Copies from position 0 up to the buffer's capacity.
        /// </summary>
        private static byte[] GetEncoderParameter(MediaCodec encoder, string csd)
        {
            MediaFormat newFormat = encoder.OutputFormat;
            Java.Nio.ByteBuffer codecBuffer = newFormat.GetByteBuffer(csd);

            byte[] codecData = new byte[codecBuffer.Capacity()];
            codecBuffer.Position(0);
            codecBuffer.Get(codecData, 0, codecData.Length);

            return codecData;
        }

        /// <summary>
        /// The first packet of a pass is held alone; the second creates a batch holding both, so at
        /// most one of the two fields is non-null.
        /// </summary>
        private void AddVideoDataToBatch(PacketVideoData pkt)
        {
            if (this.BatchOfVideoPackets != null)
            {
                this.BatchOfVideoPackets.Add(pkt);
            }
            else
            {
                if (this.SingleVideoPacket != null)
                {
                    this.BatchOfVideoPackets = new PacketVideoDataBatch(this.SingleVideoPacket);
                    this.BatchOfVideoPackets.Add(pkt);
                    this.SingleVideoPacket = null;
                }
                else
                {
                    this.SingleVideoPacket = pkt;
                }
            }
        }

        /// <summary>
        /// Sends the batch or the single packet, whichever exists, then clears both; an empty pass
        /// sends nothing.
        /// </summary>
        private void SendVideoDataBatch()
        {
            if (this.BatchOfVideoPackets != null)
            {
                this.RCApp.SendVideoDataBatch(this.BatchOfVideoPackets);
            }
            else
            {
                if (this.SingleVideoPacket != null)
                {
                    this.RCApp.SendVideoData(this.SingleVideoPacket);
                }
            }
            this.SingleVideoPacket = null;
            this.BatchOfVideoPackets = null;
        }

        /// <summary>
        /// Replaces any running timer. The setting is in minutes: 5 gives 5 * 60 * 1000 = 300000
        /// ms. AutoReset false makes it fire only once.
        /// </summary>
        private void SetStopSharingAfterTimer()
        {
            this.ResetStopSharingAfterTimer();

            int timeout = (this.ViewerDidConnect) ? MobileHost.MobileSettingsInstance.DisconnectWhenAllViewersLeftAfter : MobileHost.MobileSettingsInstance.DisconnectIfNobodyConnectsAfter;

            // -1 is Never option
            if (timeout == -1)
                return;

            this.Log.WriteInfo(LOG_MASK, "SetStopSharingAfterTimer Setting 'disconnect timer' for: {0} min", timeout);
            this.StopSharingAfterTimer = new System.Timers.Timer(timeout * 60 * 1000);
            this.StopSharingAfterTimer.Elapsed += this.OnStopSharingAfterTimer;
            this.StopSharingAfterTimer.AutoReset = false;
            this.StopSharingAfterTimer.Enabled = true;
        }

        private void ResetStopSharingAfterTimer()
        {
            if (this.StopSharingAfterTimer == null)
                return;

            this.Log.WriteInfo(LOG_MASK, "ResetStopSharingAfterTimer Resetting 'disconnect timer'.");
            this.StopSharingAfterTimer.Stop();
            this.StopSharingAfterTimer.Dispose();
            this.StopSharingAfterTimer = null;
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the event is posted to
        /// the main looper.
        /// </summary>
        private void OnStopSharingAfterTimer(object sender, ElapsedEventArgs e)
        {
            using (Handler handler = new Handler(Looper.MainLooper))
            {
                handler.Post(() => { this.UserRequestedStop?.Invoke(this, System.EventArgs.Empty); } );
            }
        }

        /// <summary>
        /// Reports the current state, with ScreenSharing as the type in every case.
        /// </summary>
        public System.ValueTuple<SharingState, SharingType> GetCurrentStateAndSharingType()
        {
            return new ValueTuple<SharingState, SharingType>(this.CurrentSharingState, SharingType.ScreenSharing);
        }
    }
}
