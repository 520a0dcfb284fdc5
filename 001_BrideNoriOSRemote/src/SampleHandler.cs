namespace BrideNor.iOS.Remote
{
  using CoreMedia;
  using Foundation;
  using BrideNor.Host;
  using BrideNor.Interfaces;
  using Proxy.Mono.Common.MediaDataStream;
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
    }

    /// <summary>
    /// Broadcasts the paused.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public sealed override void BroadcastPaused()
    {
    }

    /// <summary>
    /// Broadcasts the resumed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public sealed override void BroadcastResumed()
    {
    }

    /// <summary>
    /// Broadcasts the finished.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public sealed override void BroadcastFinished()
    {
    }

    /// <summary>
    /// Processes the sample buffer.
    /// </summary>
    /// <param name="sampleBuffer">The sample buffer.</param>
    /// <param name="sampleBufferType">The sample buffer type.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public sealed override void ProcessSampleBuffer(CMSampleBuffer sampleBuffer, RPSampleBufferType sampleBufferType)
    {
    }

    /// <summary>
    /// Processes the last sample buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProcessLastVideoSampleBuffer()
    {
    }

    /// <summary>
    /// Stops the host and finish broadcast.
    /// </summary>
    /// <param name="error">The error.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StopHostAndFinishBroadcast(Exception error)
    {
    }

    /// <summary>
    /// Defers finishing the broadcast.
    /// </summary>
    /// <param name="error">The error.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DefferedFinishBroadcast(Exception error)
    {
    }

    /// <summary>
    /// Finishes the broadcast.
    /// </summary>
    /// <param name="error">The error.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CallFinishBroadcast(Exception error)
    {
    }

    /// <summary>
    /// Starts the host.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartHost()
    {
    }

    /// <summary>
    /// Handles a change of the host connection state.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Host_ConnectionStateChanged(object sender, ConnectionStateEventArgs e)
    {
    }

    /// <summary>
    /// Hosts the application starting.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Host_RCApplicationStarted(object sender, RCApplicationStartedEventArgs e)
    {
    }

    /// <summary>
    /// Hosts the application stopped.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Host_RCApplicationStopped(object sender, RCApplicationStoppedEventArgs e)
    {
    }

    /// <summary>
    /// Hosts the stop host instance.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Host_StopHostInstance(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Hosts the stopped.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Host_HostStopped(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Handles an incompatible version of the application.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RCApp_OnIncompatibleVersion(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Handles an application error.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RCApp_OnApplicationError(object sender, RCAppErrorEventArgs e)
    {
    }

    /// <summary>
    /// Handles the start of outgoing data.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RCApp_OnStartOutgoing(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Handles the restart of outgoing data.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RCApp_OnRestartOutgoing(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Handles the internal restart of outgoing data.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RCApp_OnInternalRestartOutgoing(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Host the got video data.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnGotVideoData(object sender, VideoDataEventArgs e)
    {
    }

    /// <summary>
    /// Host the got video descriptor.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnGotVideoDescriptor(object sender, VideoDescriptorEventArgs e)
    {
    }

    /// <summary>
    /// Saves the state.
    /// </summary>
    /// <param name="state">The state.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveState(SharingState state)
    {
    }

    /// <summary>
    /// Saves the error state.
    /// </summary>
    /// <param name="error">The error.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveErrorState(Exception error)
    {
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
    }

    /// <summary>
    /// Refreshes the saved state.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshSavedState()
    {
    }

    /// <summary>
    /// Sets the timer.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetTimer()
    {
    }

    /// <summary>
    /// Resets the timer.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResetTimer()
    {
    }

    /// <summary>
    /// Handles the timed event.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTimedEvent(object sender, ElapsedEventArgs e)
    {
    }

    /// <summary>
    /// Sets the stop sharing after timer.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetStopSharingAfterTimer()
    {
    }

    /// <summary>
    /// Resets the stop sharing after timer.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResetStopSharingAfterTimer()
    {
    }

    /// <summary>
    /// Handles the stop sharing after timer.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnStopSharingAfterTimer(object sender, ElapsedEventArgs e)
    {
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
  }
}
