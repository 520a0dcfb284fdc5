namespace BrideNor.iOS.Remote
{
  using CoreMedia;
  using Foundation;
  using BrideNor.Host;
  using BrideNor.Interfaces;
  using Proxy.Mono.Common.Host;
  using Proxy.Mono.Common.MediaDataStream;
  using Proxy.Mono.Utility.PrxLog;
  using ReplayKit;
  using System;
  using System.Runtime.CompilerServices;
  using System.Timers;

  /// <summary>
  /// Sample handler.
  /// </summary>
  [Register("SampleHandler")]
  public sealed class SampleHandler : RPBroadcastSampleHandler
  {
    /// <summary>
    /// Starts the broadcast with the specified setup info.
    /// </summary>
    /// <param name="setupInfo">The setup info.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public sealed override void BroadcastStarted(NSDictionary<NSString, NSObject> setupInfo)
    {
      Log.WriteInfo(DBG.BRIDENOR, "BroadcastStarted");
      PlatformServices = new Common.PlatformServices_iOS();
      PlatformServices.Initialize(false);
      CurrentState = new SharingStateSummary();
      SaveState(SharingState.ServiceStarting);
      SetTimer();
      StartHost();
    }

    /// <summary>
    /// Broadcasts the paused.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public sealed override void BroadcastPaused()
    {
      // Samples stop until the broadcast resumes; the host stays connected.
      PlatformServices?.Pause();
      RefreshSavedState();
    }

    /// <summary>
    /// Broadcasts the resumed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public sealed override void BroadcastResumed()
    {
      PlatformServices?.Resume();
      RefreshSavedState();
    }

    /// <summary>
    /// Broadcasts the finished.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public sealed override void BroadcastFinished()
    {
      // The system has ended the broadcast: the host stops, and finishing needs no request.
      Log.WriteInfo(DBG.BRIDENOR, "BroadcastFinished");
      lock (this)
      {
        BroadcastFinishedWasCalled = true;
      }

      StopHostAndFinishBroadcast(null);

      // The extension ends when this returns: the host's stop is awaited for a while.
      System.Threading.SpinWait.SpinUntil(() => Host == null, 10000);
    }

    /// <summary>
    /// Processes the sample buffer.
    /// </summary>
    /// <param name="sampleBuffer">The sample buffer.</param>
    /// <param name="sampleBufferType">The sample buffer type.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public sealed override void ProcessSampleBuffer(CMSampleBuffer sampleBuffer, RPSampleBufferType sampleBufferType)
    {
      // Only the screen's video is shared, and only while a viewer's stream is running.
      if (sampleBufferType != RPSampleBufferType.Video || !AppConnected)
      {
        return;
      }

      lock (this)
      {
        LastSampleBuffer = sampleBuffer;
        LastVideoSampleBufferProcessingRequested = true;
      }

      ProcessLastVideoSampleBuffer();
    }

    /// <summary>
    /// Processes the last sample buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProcessLastVideoSampleBuffer()
    {
      // One frame is encoded at a time; frames arriving meanwhile leave only the newest to encode.
      while (true)
      {
        CMSampleBuffer sampleBuffer;
        VideoCompressionSession compression;
        lock (this)
        {
          if (LastVideoSampleBufferInProcessing || !LastVideoSampleBufferProcessingRequested || VideoCompression == null || LastSampleBuffer == null)
          {
            return;
          }

          LastVideoSampleBufferProcessingRequested = false;
          LastVideoSampleBufferInProcessing = true;
          sampleBuffer = LastSampleBuffer;
          compression = VideoCompression;
        }

        try
        {
          if (FirstTimeSampleWasProcessed == DateTime.MinValue)
          {
            FirstTimeSampleWasProcessed = DateTime.Now;
          }

          LastTimeSampleWasProcessed = DateTime.Now;
          compression.ProcessVideoBuffer(sampleBuffer, VideoOrientation.Landscape, sampleBuffer.PresentationTimeStamp);
        }
        catch (Exception ex)
        {
          Log.WriteError(DBG.BRIDENOR, "ProcessLastVideoSampleBuffer Error: {0}", ex.Message);
        }
        finally
        {
          lock (this)
          {
            LastVideoSampleBufferInProcessing = false;
          }
        }
      }
    }

    /// <summary>
    /// Stops the host and finish broadcast.
    /// </summary>
    /// <param name="error">The error.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StopHostAndFinishBroadcast(Exception error)
    {
      // Runs once: the host stops (a running session first), then the broadcast is finished.
      lock (this)
      {
        if (StopHostRequested)
        {
          return;
        }

        StopHostRequested = true;
        ErrorToReport = error;
      }

      Log.WriteInfo(DBG.BRIDENOR, "StopHostAndFinishBroadcast Error: {0}", error?.Message);
      ResetStopSharingAfterTimer();
      if (error != null)
      {
        SaveErrorState(error);
      }
      else
      {
        SaveState(SharingState.ServiceStopping);
      }

      if (Host == null)
      {
        ResetTimer();
        CallFinishBroadcast(error);
      }
      else
      {
        // false: the session stops first, and Host_RCApplicationStopped asks again.
        Host.Deinitialize();
      }
    }

    /// <summary>
    /// Defers finishing the broadcast.
    /// </summary>
    /// <param name="error">The error.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DefferedFinishBroadcast(Exception error)
    {
      // Called from the host's and the timers' threads: the stop runs on the main thread.
      lock (this)
      {
        DefferedErrorToReport = error;
      }

      BeginInvokeOnMainThread(() => StopHostAndFinishBroadcast(DefferedErrorToReport));
    }

    /// <summary>
    /// Finishes the broadcast.
    /// </summary>
    /// <param name="error">The error.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CallFinishBroadcast(Exception error)
    {
      lock (this)
      {
        if (BroadcastFinishedWasCalled)
        {
          return;
        }

        BroadcastFinishedWasCalled = true;
      }

      Log.WriteInfo(DBG.BRIDENOR, "CallFinishBroadcast Error: {0}", error?.Message);
      FinishBroadcastWithError(new NSError(new NSString("SampleHandler"), error?.HResult ?? 0,
        NSDictionary.FromObjectAndKey(new NSString(error?.Message ?? ""), NSError.LocalizedDescriptionKey)));
    }

    /// <summary>
    /// Starts the host.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartHost()
    {
      // The settings live in the app group's suite, which the app also writes.
      MobileHost.SetupSettings(PlatformServices.Config, HostServerPlatform.IOS, HostServerMode.MobileHost, HostDeviceFormFactor.Phone, false);
      Host = new MobileHost(PlatformServices);
      Host.ConnectionStateChanged += Host_ConnectionStateChanged;
      Host.RCApplicationStarted += Host_RCApplicationStarted;
      Host.RCApplicationStopped += Host_RCApplicationStopped;
      Host.StopHostInstance += Host_StopHostInstance;
      Host.HostStopped += Host_HostStopped;
      try
      {
        Host.Initialize(HostServerPlatform.IOS, false);
        SaveState(SharingState.ServiceStarted);
        SetStopSharingAfterTimer();
      }
      catch (Exception ex)
      {
        // No gateway (MissingGatewayConfiguration) or a host that can't start: nothing runs to stop.
        Log.WriteError(DBG.BRIDENOR, "StartHost Error: {0}", ex.Message);
        ReleaseHost(Host);
        StopHostAndFinishBroadcast(ex);
      }
    }

    /// <summary>
    /// Detaches from a host that has stopped or never started.
    /// </summary>
    private void ReleaseHost(MobileHost host)
    {
      host.ConnectionStateChanged -= Host_ConnectionStateChanged;
      host.RCApplicationStarted -= Host_RCApplicationStarted;
      host.RCApplicationStopped -= Host_RCApplicationStopped;
      host.StopHostInstance -= Host_StopHostInstance;
      host.HostStopped -= Host_HostStopped;
      Host = null;
    }

    /// <summary>
    /// Handles a change of the host connection state.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Host_ConnectionStateChanged(object sender, ConnectionStateEventArgs e)
    {
      Log.WriteInfo(DBG.BRIDENOR, "Host_ConnectionStateChanged State: {0}, Error: {1}", e.State, e.Error?.Message);
      switch (e.State)
      {
        case ConnectionState.Connecting:
          SaveState(SharingState.ReverseConnectionConnectingToGateway);
          break;
        case ConnectionState.Connected:
          var gateway = (sender as MobileHost)?.ActiveGatewayCfg;
          if (gateway != null)
          {
            SaveStateGateway(gateway.StationSpecifier, gateway.Protocol, gateway.Port);
          }

          SaveState(SharingState.ReverseConnectionEstablished);
          break;
        case ConnectionState.Disconnecting:
          SaveState(SharingState.ReverseConnectionClosing);
          break;
        case ConnectionState.Disconnected:
          SaveState(SharingState.ReverseConnectionClosed);
          break;
        case ConnectionState.Error:
          SaveErrorState(e.Error);
          DefferedFinishBroadcast(e.Error);
          break;
      }
    }

    /// <summary>
    /// Hosts the application starting.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Host_RCApplicationStarted(object sender, RCApplicationStartedEventArgs e)
    {
      Log.WriteInfo(DBG.BRIDENOR, "Host_RCApplicationStarted Peer: {0}", e.RCApp.PeerDisplayName);
      ResetStopSharingAfterTimer();
      ViewerDidConnect = true;
      RCApp = e.RCApp;
      RCApp.OnIncompatibleVersion += RCApp_OnIncompatibleVersion;
      RCApp.OnApplicationError += RCApp_OnApplicationError;
      RCApp.OnStartOutgoing += RCApp_OnStartOutgoing;
      RCApp.OnRestartOutgoing += RCApp_OnRestartOutgoing;
      RCApp.OnInternalRestartOutgoing += RCApp_OnInternalRestartOutgoing;
    }

    /// <summary>
    /// Hosts the application stopped.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Host_RCApplicationStopped(object sender, RCApplicationStoppedEventArgs e)
    {
      Log.WriteInfo(DBG.BRIDENOR, "Host_RCApplicationStopped");
      RCApplication app = RCApp;
      if (app != null)
      {
        app.OnIncompatibleVersion -= RCApp_OnIncompatibleVersion;
        app.OnApplicationError -= RCApp_OnApplicationError;
        app.OnStartOutgoing -= RCApp_OnStartOutgoing;
        app.OnRestartOutgoing -= RCApp_OnRestartOutgoing;
        app.OnInternalRestartOutgoing -= RCApp_OnInternalRestartOutgoing;
      }

      lock (this)
      {
        AppConnected = false;
        RCApp = null;
        if (VideoCompression != null)
        {
          VideoCompression.GotVideoDescriptor -= OnGotVideoDescriptor;
          VideoCompression.GotVideoData -= OnGotVideoData;
          VideoCompression.CompleteCurrentSession(true);
          VideoCompression = null;
        }
      }

      if (StopHostRequested)
      {
        Host?.Deinitialize();
      }
      else
      {
        SaveState(SharingState.SharingStopped);
        SetStopSharingAfterTimer();
      }
    }

    /// <summary>
    /// Hosts the stop host instance.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Host_StopHostInstance(object sender, EventArgs e)
    {
      // The gateway asks this host to stop.
      DefferedFinishBroadcast(null);
    }

    /// <summary>
    /// Hosts the stopped.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Host_HostStopped(object sender, EventArgs e)
    {
      Log.WriteInfo(DBG.BRIDENOR, "Host_HostStopped");
      if (ErrorToReport != null)
      {
        SaveErrorState(ErrorToReport);
      }
      else
      {
        SaveState(SharingState.ServiceStopped);
      }

      ReleaseHost((MobileHost)sender);
      ResetStopSharingAfterTimer();
      ResetTimer();
      CallFinishBroadcast(ErrorToReport);
      PlatformServices.FlushLogs();
    }

    /// <summary>
    /// Handles an incompatible version of the application.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RCApp_OnIncompatibleVersion(object sender, EventArgs e)
    {
      Log.WriteInfo(DBG.BRIDENOR, "RCApp_OnIncompatibleVersion");
      RCApplication app = (RCApplication)sender;
      BeginInvokeOnMainThread(() => app.Stop());
    }

    /// <summary>
    /// Handles an application error.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RCApp_OnApplicationError(object sender, RCAppErrorEventArgs e)
    {
      Log.WriteError(DBG.BRIDENOR, "RCApp_OnApplicationError: {0}", e.Exception?.Message);
      RCApplication app = (RCApplication)sender;
      BeginInvokeOnMainThread(() => app.Stop());
    }

    /// <summary>
    /// Handles the start of outgoing data.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RCApp_OnStartOutgoing(object sender, EventArgs e)
    {
      // The viewer's stream runs: frames are encoded from now on, starting with the last one.
      Log.WriteInfo(DBG.BRIDENOR, "RCApp_OnStartOutgoing");
      lock (this)
      {
        if (VideoCompression == null)
        {
          VideoCompression = new VideoCompressionSession(MobileHost.MobileSettingsInstance.VideoSettings);
          VideoCompression.GotVideoDescriptor += OnGotVideoDescriptor;
          VideoCompression.GotVideoData += OnGotVideoData;
        }

        AppConnected = true;
        RestartStreamBeforeVideoDescriptor = false;
        LastVideoSampleBufferProcessingRequested = LastSampleBuffer != null;
      }

      SaveState(SharingState.SharingStarted);
      ProcessLastVideoSampleBuffer();
    }

    /// <summary>
    /// Handles the restart of outgoing data.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RCApp_OnRestartOutgoing(object sender, EventArgs e)
    {
      // A new stream: it starts with the descriptor and a key frame, made from the last frame.
      Log.WriteInfo(DBG.BRIDENOR, "RCApp_OnRestartOutgoing");
      lock (this)
      {
        RestartStreamBeforeVideoDescriptor = false;
        VideoCompression?.Reset(true);
        LastVideoSampleBufferProcessingRequested = LastSampleBuffer != null;
      }

      ProcessLastVideoSampleBuffer();
    }

    /// <summary>
    /// Handles the internal restart of outgoing data.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RCApp_OnInternalRestartOutgoing(object sender, EventArgs e)
    {
      Log.WriteInfo(DBG.BRIDENOR, "RCApp_OnInternalRestartOutgoing");
      RCApp_OnRestartOutgoing(sender, e);
    }

    /// <summary>
    /// Host the got video data.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnGotVideoData(object sender, VideoDataEventArgs e)
    {
      try
      {
        RCApp?.SendVideoData(e.VideoData);
      }
      catch (Exception ex)
      {
        Log.WriteError(DBG.BRIDENOR, "OnGotVideoData Can't send the frame: {0}", ex.Message);
      }
    }

    /// <summary>
    /// Host the got video descriptor.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnGotVideoDescriptor(object sender, VideoDescriptorEventArgs e)
    {
      RCApplication app = RCApp;
      if (app == null)
      {
        return;
      }

      // A later descriptor (a new screen size) needs a new stream: its restart resets the
      // compression, which then sends the descriptor again.
      if (RestartStreamBeforeVideoDescriptor)
      {
        RestartStreamBeforeVideoDescriptor = false;
        app.RestartOutgoingStream();
        return;
      }

      app.SendVideoParameters(e.VideoDescriptor);
      RestartStreamBeforeVideoDescriptor = true;
    }

    /// <summary>
    /// Saves the state.
    /// </summary>
    /// <param name="state">The state.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveState(SharingState state)
    {
      lock (this)
      {
        CurrentState.SetState(state, SharingType.ScreenSharing);
      }

      RefreshSavedState();
    }

    /// <summary>
    /// Saves the error state.
    /// </summary>
    /// <param name="error">The error.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveErrorState(Exception error)
    {
      lock (this)
      {
        CurrentState.SetError(error);
      }

      RefreshSavedState();
    }

    /// <summary>
    /// Saves the state.
    /// </summary>
    /// <param name="state">The state.</param>
    /// <param name="message">The message.</param>
    /// <param name="code">The code.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveStateGateway(string state, string message, int code)
    {
      // The gateway this host connects to: its station, protocol and port.
      lock (this)
      {
        CurrentState.SetGateway(state, message, code);
      }
    }

    /// <summary>
    /// Refreshes the saved state.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshSavedState()
    {
      // For the app: MobileSettings' last sharing-state summary and the state in the app group's suite.
      try
      {
        lock (this)
        {
          MobileHost.MobileSettingsInstance.SaveLastSharingStateSummary(CurrentState);
          PlatformServices.SaveSharingState(CurrentState);
          LastTimeStateWasSaved = DateTime.Now;
        }
      }
      catch (Exception ex)
      {
        Log.WriteError(DBG.BRIDENOR, "RefreshSavedState Error: {0}", ex.Message);
      }
    }

    /// <summary>
    /// Sets the timer.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetTimer()
    {
      // Saves the state again every two seconds, so its time tells the app the extension runs.
      ResetTimer();
      StateRefreshTimer = new Timer(2000.0);
      StateRefreshTimer.Elapsed += OnTimedEvent;
      StateRefreshTimer.AutoReset = true;
      StateRefreshTimer.Enabled = true;
    }

    /// <summary>
    /// Resets the timer.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResetTimer()
    {
      StopTimer(StateRefreshTimer, OnTimedEvent);
      StateRefreshTimer = null;
    }

    /// <summary>
    /// Handles the timed event.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTimedEvent(object sender, ElapsedEventArgs e)
    {
      RefreshSavedState();
    }

    /// <summary>
    /// Sets the stop sharing after timer.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetStopSharingAfterTimer()
    {
      // Minutes, -1 meaning never: until a viewer comes, or after the last one left.
      ResetStopSharingAfterTimer();
      int timeout = ViewerDidConnect ? MobileHost.MobileSettingsInstance.DisconnectWhenAllViewersLeftAfter : MobileHost.MobileSettingsInstance.DisconnectIfNobodyConnectsAfter;
      if (timeout == -1)
      {
        return;
      }

      Log.WriteInfo(DBG.BRIDENOR, "SetStopSharingAfterTimer {0} min", timeout);
      StopSharingAfterTimer = new Timer(timeout * 60 * 1000);
      StopSharingAfterTimer.Elapsed += OnStopSharingAfterTimer;
      StopSharingAfterTimer.AutoReset = false;
      StopSharingAfterTimer.Enabled = true;
    }

    /// <summary>
    /// Resets the stop sharing after timer.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResetStopSharingAfterTimer()
    {
      StopTimer(StopSharingAfterTimer, OnStopSharingAfterTimer);
      StopSharingAfterTimer = null;
    }

    /// <summary>
    /// Stops a timer and releases it.
    /// </summary>
    private static void StopTimer(Timer timer, ElapsedEventHandler handler)
    {
      if (timer != null)
      {
        timer.Stop();
        timer.Elapsed -= handler;
        timer.Dispose();
      }
    }

    /// <summary>
    /// Handles the stop sharing after timer.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnStopSharingAfterTimer(object sender, ElapsedEventArgs e)
    {
      Log.WriteInfo(DBG.BRIDENOR, "OnStopSharingAfterTimer");
      DefferedFinishBroadcast(null);
    }

    /// <summary>
    /// Gets the platform services.
    /// </summary>
    /// <value>The platform services.</value>
    private Common.PlatformServices_iOS PlatformServices
    {
      // Getter is open to the whole class while the setter carries the no-inlining attribute; all
      // state properties below follow the same pattern.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets the host.
    /// </summary>
    /// <value>The host.</value>
    private MobileHost Host
    {
      // Host and RCApp are separate references, and the handlers wired to each must be detached
      // from the same instances they were attached to.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets the remote control application.
    /// </summary>
    /// <value>The remote control application.</value>
    private RCApplication RCApp
    {
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets a value indicating whether this <see cref="BrideNor.iOS.Remote.SampleHandler"/> broadcast finished was called.
    /// </summary>
    /// <value><c>true</c> if broadcast finished was called; otherwise, <c>false</c>.</value>
    private bool BroadcastFinishedWasCalled
    {
      // Records that the system has already ended the broadcast, so later stop paths can tell
      // whether finishing still has to be requested.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets a value indicating whether this <see cref="BrideNor.iOS.Remote.SampleHandler"/> stop host requested.
    /// </summary>
    /// <value><c>true</c> if stop host requested; otherwise, <c>false</c>.</value>
    private bool StopHostRequested
    {
      // Tracks that a stop has been asked for, so repeated stop events need not start shutdown
      // twice.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets the error to report.
    /// </summary>
    /// <value>The error to report.</value>
    private Exception ErrorToReport
    {
      // Holds the error that is handed on when the broadcast is finished; null means no error is
      // reported.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets the deffered error to report.
    /// </summary>
    /// <value>The deffered error to report.</value>
    private Exception DefferedErrorToReport
    {
      // Keeps an error whose reporting is postponed, separate from the immediate one, so a later
      // error does not silently overwrite it before it is used.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets the video compression.
    /// </summary>
    /// <value>The video compression.</value>
    private VideoCompressionSession VideoCompression
    {
      // The compression session whose descriptor and data events feed the stream; it is replaced
      // or reset rather than shared.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets a value indicating whether this <see cref="BrideNor.iOS.Remote.SampleHandler"/> application connected.
    /// </summary>
    /// <value><c>true</c> if application connected; otherwise, <c>false</c>.</value>
    private bool AppConnected
    {
      // Connection flag kept apart from ViewerDidConnect: one holds the current state, the other
      // whether a viewer ever connected.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets the current state.
    /// </summary>
    /// <value>The current state.</value>
    private SharingStateSummary CurrentState
    {
      // Last summary of the sharing state, the value a refresh writes out again.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets the state refresh timer.
    /// </summary>
    /// <value>The state refresh timer.</value>
    private Timer StateRefreshTimer
    {
      // Periodic timer behind OnTimedEvent. A System.Timers.Timer raises Elapsed on a thread-pool
      // thread, so the code it runs must not assume it is on the broadcast callback thread.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets the last sample buffer.
    /// </summary>
    /// <value>The last sample buffer.</value>
    private CMSampleBuffer LastSampleBuffer
    {
      // Keeps the newest captured frame so it can be encoded again when no new samples arrive, for
      // example after an outgoing restart.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets a value indicating whether this <see cref="BrideNor.iOS.Remote.SampleHandler"/> last video sample buffer in processing.
    /// </summary>
    /// <value><c>true</c> if last video sample buffer in processing; otherwise, <c>false</c>.</value>
    private bool LastVideoSampleBufferInProcessing
    {
      // Marks that the stored frame is being encoded, so a second request does not start a
      // parallel encode of the same buffer.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets a value indicating whether this <see cref="BrideNor.iOS.Remote.SampleHandler"/> last video sample buffer processing requested.
    /// </summary>
    /// <value><c>true</c> if last video sample buffer processing requested; otherwise, <c>false</c>.</value>
    private bool LastVideoSampleBufferProcessingRequested
    {
      // Records a request that arrives while a re-encode is running, so it can be served once the
      // current one ends instead of being dropped.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets the first time sample was processed.
    /// </summary>
    /// <value>The first time sample was processed.</value>
    private DateTime FirstTimeSampleWasProcessed
    {
      // Time of the first processed sample; together with the last time it gives how long frames
      // have been flowing.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets the last time sample was processed.
    /// </summary>
    /// <value>The last time sample was processed.</value>
    private DateTime LastTimeSampleWasProcessed
    {
      // Updated per processed sample; the gap from now shows whether capture has stalled.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets the last time state was saved.
    /// </summary>
    /// <value>The last time state was saved.</value>
    private DateTime LastTimeStateWasSaved
    {
      // Time of the last state save, usable to limit how often the saved state is rewritten.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets the stop sharing after timer.
    /// </summary>
    /// <value>The stop sharing after timer.</value>
    private Timer StopSharingAfterTimer
    {
      // A second timer, independent of the refresh timer, whose elapsed handler is meant to end
      // sharing after a set delay.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets or sets a value indicating whether this <see cref="BrideNor.iOS.Remote.SampleHandler"/> viewer did connect.
    /// </summary>
    /// <value><c>true</c> if viewer did connect; otherwise, <c>false</c>.</value>
    private bool ViewerDidConnect
    {
      // Stays set once a viewer has connected, so later logic can tell a viewer that left from one
      // that never came.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets a value indicating whether this <see cref="BrideNor.iOS.Remote.SampleHandler"/> restart stream before video descriptor.
    /// </summary>
    /// <value><c>true</c> if restart stream before video descriptor; otherwise, <c>false</c>.</value>
    private bool RestartStreamBeforeVideoDescriptor
    {
      // Flags that the outgoing stream has to be restarted before the next video descriptor is
      // sent.
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    /// <summary>
    /// Gets the log.
    /// </summary>
    /// <value>The log.</value>
    private InstanceLogger Log => instanceLogger ??= new InstanceLogger(DebugLogger.Log, this);

    /// <summary>
    /// The instance logger.
    /// </summary>
    private InstanceLogger instanceLogger;
  }
}
