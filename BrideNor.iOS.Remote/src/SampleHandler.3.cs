using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Timers;
using CoreMedia;
using Foundation;
using BrideNor.Host;
using BrideNor.iOS.Common;
using BrideNor.Interfaces;
using PhSettings;
using ProxyPortConfig;
using ProxyPortLog;
using ReplayKit;
using UIKit;

namespace BrideNor.iOS.Remote
{
    [Register("SampleHandler")]
    public class SampleHandler : RPBroadcastSampleHandler
    {
        PlatformServices_iOS PlatformServices { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        MobileHost Host { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        RCApplication RCApp { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        bool BroadcastFinishedWasCalled { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        bool StopHostRequested { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        Exception ErrorToReport { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        Exception DefferedErrorToReport { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        VideoCompressionSession VideoCompression { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        bool AppConnected { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        SharingStateSummary CurrentState { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        Timer StateRefreshTimer { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        CMSampleBuffer LastSampleBuffer { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        bool LastVideoSampleBufferInProcessing { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        bool LastVideoSampleBufferProcessingRequested { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        DateTime FirstTimeSampleWasProcessed { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        DateTime LastTimeSampleWasProcessed { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        DateTime LastTimeStateWasSaved { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        Timer StopSharingAfterTimer { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        bool ViewerDidConnect { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        bool RestartStreamBeforeVideoDescriptor { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void BroadcastStarted(NSDictionary<NSString, NSObject> setupInfo)
        {
            this.PlatformServices = new PlatformServices_iOS();
            this.BroadcastFinishedWasCalled = false;
            this.StopHostRequested = false;
            this.StartHost();
            base.BroadcastStarted(setupInfo);
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void BroadcastPaused()
        {
            base.BroadcastPaused();
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void BroadcastResumed()
        {
            base.BroadcastResumed();
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void BroadcastFinished()
        {
            this.BroadcastFinishedWasCalled = true;

            try
            {
                if (Logger.Instance != null)
                {
                    Logger.StopLogger();
                }

                if (this.Host != null)
                {
                    this.Host.ConnectionStateChanged -= this.Host_ConnectionStateChanged;
                    this.Host.RCApplicationStarted -= this.Host_RCApplicationStarted;
                    this.Host.RCApplicationStopped -= this.Host_RCApplicationStopped;
                    this.Host.StopHostInstance -= this.Host_StopHostInstance;
                    this.Host.HostStopped -= this.Host_HostStopped;
                    this.Host.StopHost(StopHostReason.ShareEnded, null);
                    this.StopSharingAfterTimer = null;
                    this.RCApp = null;
                    this.Host = null;
                }

                if (this.VideoCompression != null)
                {
                    this.VideoCompression.VideoDataChangedEvent -= this.OnGotVideoData;
                    this.VideoCompression.VideoDescriptorChangedEvent -= this.OnGotVideoDescriptor;
                    this.VideoCompression.Dispose();
                    this.VideoCompression = null;
                }
            }
            catch(Exception ex)
            { 
                Debug.WriteLine(ex.Message);
            }

            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ProcessSampleBuffer(CMSampleBuffer sampleBuffer, RPSampleBufferType sampleBufferType)
        {
            this.FirstTimeSampleWasProcessed = DateTime.Now;
            if (sampleBufferType == RPSampleBufferType.Video)
            {
                this.LastTimeSampleWasProcessed = DateTime.Now;
                if (this.AppConnected)
                {
                    lock (this)
                    {
                        if (this.VideoCompression == null)
                        {
                            this.VideoCompression = new VideoCompressionSession();
                            this.VideoCompression.VideoDataChangedEvent += this.OnGotVideoData;
                            this.VideoCompression.VideoDescriptorChangedEvent += this.OnGotVideoDescriptor;
                        }

                        if (this.LastVideoSampleBufferInProcessing == false)
                        {
                            this.VideoCompression.ExpandToCMSampleBuffer(sampleBuffer);
                            this.LastVideoSampleBufferProcessingRequested = false;
                            this.LastVideoSampleBufferInProcessing = true;
                        }
                        else
                        {
                            this.LastVideoSampleBufferProcessingRequested = true;
                            this.LastSampleBuffer = sampleBuffer;
                        }
                    }
                }
            }

            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void ProcessLastVideoSampleBuffer()
        {
            lock (this)
            {
                if (this.LastVideoSampleBufferInProcessing == false && this.LastVideoSampleBufferProcessingRequested)
                {
                    this.LastVideoSampleBufferProcessingRequested = false;
                    this.LastVideoSampleBufferInProcessing = true;
                    this.VideoCompression.ExpandToCMSampleBuffer(this.LastSampleBuffer);
                }
            }

            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void StopHostAndFinishBroadcast(Exception errorToReport)
        {
            this.StopHostRequested = true;

            if (this.Host != null)
            {
                try
                {
                    this.Host.ConnectionStateChanged -= this.Host_ConnectionStateChanged;
                    this.Host.RCApplicationStarted -= this.Host_RCApplicationStarted;
                    this.Host.RCApplicationStopped -= this.Host_RCApplicationStopped;
                    this.Host.StopHostInstance -= this.Host_StopHostInstance;
                    this.Host.HostStopped -= this.Host_HostStopped;
                    this.Host.StopHost(StopHostReason.ShareEnded, null);
                    this.StopSharingAfterTimer = null;
                    this.RCApp = null;
                    this.Host = null;
                }
                catch(Exception ex)
                { 
                    Debug.WriteLine(ex.Message);
                }
            }

            lock(this) 
            {
                this.BroadcastFinishedWasCalled = true;
            }

            this.ErrorToReport = errorToReport;
            this.DefferedErrorToReport = null;
            try
            {
                NSError error = new NSError(new NSString("SampleHandler"), 0, NSDictionary.FromObjectAndKey(new NSString(errorToReport != null ? errorToReport.Message : ""), NSError.LocalizedDescriptionKey));
                this.FinishBroadcastWithError(error);
            }
            catch(UIKitThreadAccessException ex)
            {
            }
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void DefferedFinishBroadcast(Exception errorToReport)
        {
            lock(this)
            {
                this.DefferedErrorToReport = errorToReport;
            }
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void CallFinishBroadcast(Exception errorToReport)
        {
            CMSampleBuffer lastSampleBuffer;

            this.BroadcastFinishedWasCalled = true;

            this.ErrorToReport = errorToReport;
            this.DefferedErrorToReport = null;
            lock (this)
            {
                if (this.LastVideoSampleBufferInProcessing == false)
                {
                    if (this.LastVideoSampleBufferProcessingRequested)
                    {
                        lastSampleBuffer = this.LastSampleBuffer;
                    }
                    else
                    {
                        lastSampleBuffer = null;
                    }
                }
                else
                {
                    lastSampleBuffer = this.LastSampleBuffer;
                }
            }

            if (lastSampleBuffer != null)
            {
                try
                {
                    NSError error = new NSError(new NSString("SampleHandler"), 0, NSDictionary.FromObjectAndKey(new NSString(errorToReport != null ? errorToReport.Message : ""), NSError.LocalizedDescriptionKey));
                    this.FinishBroadcastWithError(error);
                }
                catch(UIKitThreadAccessException ex)
                { 
                }
            }

            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void StartHost()
        {
            if (this.Host == null)
            {
                this.Host = new MobileHost(this.PlatformServices);
                this.Host.ConnectionStateChanged += this.Host_ConnectionStateChanged;
                this.Host.RCApplicationStarted += this.Host_RCApplicationStarted;
                this.Host.RCApplicationStopped += this.Host_RCApplicationStopped;
                this.Host.StopHostInstance += this.Host_StopHostInstance;
                this.Host.HostStopped += this.Host_HostStopped;
                try
                {
                    this.Host.StartHost(ApplicationLocalSettings.HostSettings.StationSpecifier0.Value,
                                  ApplicationLocalSettings.HostSettings.LocalPort.Value,
                                  HostProtocolTypes.ProtocolStringToProtocol(ApplicationLocalSettings.HostSettings.Protocol.Value)
                          );
                }
                catch(Exception ex)
                { 
                    Debug.WriteLine(ex.Message); 
                }
            }

            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Host_ConnectionStateChanged(object sender, ConnectionStateEventArgs e)
        {
            switch (e.ConnectionState)
            {
                case TransferConnectionState.ApplicationConnectedByRelay when e.ViewerDidConnect:
                {
                    this.ViewerDidConnect = true;
                    break;
                }

                case TransferConnectionState.ApplicationPreConnected: { this.SetTimer(); return; }
                case TransferConnectionState.ApplicationPreConnectedByRelay: { this.SetTimer(); return; }
                case TransferConnectionState.ApplicationConnected: { this.AppConnected = true; this.PlatformServices.Vibrate(); this.ResetTimer(); this.ResetStopSharingAfterTimer(); break; }
                case TransferConnectionState.ApplicationConnectedByRelay: { this.AppConnected = true; this.RestartStreamBeforeVideoDescriptor = true; this.PlatformServices.Vibrate(); this.ResetTimer(); this.ResetStopSharingAfterTimer(); break; }
                case TransferConnectionState.ViewerConnected: { this.BeginInvokeOnMainThread(delegate { this.StopHostAndFinishBroadcast(null); }); break; }
                default:  { return; }
            }

            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Host_RCApplicationStarted(object sender, RCApplicationStartedEventArgs e)
        {
            SharingState state;

            this.RCApp = e.RCApp;
            bool hasControlChannel = e.HasControlChannel;
            if (hasControlChannel)
            {
                state = SharingState.HasControlChannel;
            }
            else
            {
                state = SharingState.OutgoingRootApp;
            }

            this.SaveState(state);
            try
            {
                this.RCApp.Start();
                this.RCApp.OnIncompatibleVersion += this.RCApp_OnIncompatibleVersion;
                this.RCApp.OnApplicationError += this.RCApp_OnApplicationError;
                this.RCApp.OnStartOutgoing += this.RCApp_OnStartOutgoing;
                this.RCApp.OnRestartOutgoing += this.RCApp_OnRestartOutgoing;
                this.RCApp.OnInternalRestartOutgoing += this.RCApp_OnInternalRestartOutgoing;
            }
            catch(Exception ex)
            {
            }

            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Host_RCApplicationStopped(object sender, RCApplicationStoppedEventArgs e)
        {
            this.RCApp.OnIncompatibleVersion -= this.RCApp_OnIncompatibleVersion;
            this.RCApp.OnApplicationError -= this.RCApp_OnApplicationError;
            this.RCApp.OnStartOutgoing -= this.RCApp_OnStartOutgoing;
            this.RCApp.OnRestartOutgoing -= this.RCApp_OnRestartOutgoing;
            this.RCApp.OnInternalRestartOutgoing -= this.RCApp_OnInternalRestartOutgoing;
            this.RCApp = null;
            if (this.StopHostRequested == false)
            {
                this.BeginInvokeOnMainThread(delegate
                {
                    this.DefferedFinishBroadcast(new Exception("BROADCAST_STOPPED "));
                    if (this.Host != null)
                    {
                        this.Host.StopHost(StopHostReason.ShareEnded, null);
                    }
                });
            }

            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Host_StopHostInstance(object sender, EventArgs e)
        {
            lock (this)
            {
                if (this.BroadcastFinishedWasCalled == false && this.DefferedErrorToReport == null)
                {
                    this.BeginInvokeOnMainThread(delegate { this.CallFinishBroadcast(null); });
                }
                else
                {
                    this.CallFinishBroadcast(this.DefferedErrorToReport ?? this.ErrorToReport);
                }
            }
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Host_HostStopped(object sender, EventArgs e)
        {
            this.SaveState(SharingState.Stopped);
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void RCApp_OnIncompatibleVersion(object sender, EventArgs e)
        {
            if (!this.StopHostRequested)
            {
                this.BeginInvokeOnMainThread(delegate
                {
                    this.DefferedFinishBroadcast(new Exception("BROADCAST_ERROR_INCOMPATIBLE_VERSION"));
                });
            }

            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void RCApp_OnApplicationError(object sender, RCAppErrorEventArgs e)
        {
            if (this.StopHostRequested == false)
            {
                switch (e.ErrorCode)
                {
                    case RCAppManager.RCAppErrorApplicationCrashed: { this.BeginInvokeOnMainThread(delegate { this.DefferedFinishBroadcast(new Exception("BROADCAST_ERROR_APPLICATION_CRASHED")); }); break; }
                    case RCAppManager.RCAppErrorUploadFailed: { this.BeginInvokeOnMainThread(delegate { this.DefferedFinishBroadcast(new Exception("BROADCAST_ERROR_UPLOAD_FAILED")); }); break; }
                    default: { this.BeginInvokeOnMainThread(delegate { this.DefferedFinishBroadcast(new Exception($"BROADCAST_ERROR_APPLICATION_ERROR {e.ErrorMessage}")); }); break; }
                }
            }
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void RCApp_OnStartOutgoing(object sender, EventArgs e)
        {
            this.SaveState(SharingState.OutgoingRootApp);
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void RCApp_OnRestartOutgoing(object sender, EventArgs e)
        {
            this.SaveState(SharingState.OutgoingRootApp);
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void RCApp_OnInternalRestartOutgoing(object sender, EventArgs e)
        {
            this.SaveState(SharingState.InternalRestartOutgoing);
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnGotVideoData(object sender, VideoDataEventArgs e)
        {
            Action action;

            action = delegate
            {
                try
                {
                    if (this.RestartStreamBeforeVideoDescriptor)
                    {
                        this.RestartStreamBeforeVideoDescriptor = false;
                        if (this.Host != null)
                        {
                            this.Host.Stop(DisconnectReason.OutOfSend_BufferSpace);
                            this.Host.ClearPendingStartIncomingFlags();
                        }
                    }

                    this.VideoCompression.StartWithFileDescriptor(e.FileDescriptor);

                    if (this.StateRefreshTimer == null)
                    {
                        this.SetTimer();
                    }
                }
                catch(Exception ex)
                { 
                    Debug.WriteLine(ex);
                }

                try
                {
                    lock(this) { this.LastVideoSampleBufferInProcessing = false; }
                    this.ProcessLastVideoSampleBuffer();
                }
                catch(Exception ex) { Debug.WriteLine(ex); }

                return;
            };

            try { this.BeginInvokeOnMainThread(action); } catch(Exception ex) { Debug.WriteLine(ex); }

            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnGotVideoDescriptor(object sender, VideoDescriptorEventArgs e)
        {
            if (this.Host != null)
            {
                try
                { this.Host.SendFrameInfoString(e.FrameInfo); }
                catch(Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                    try { this.Host.StopHost(StopHostReason.ShareEnded, "SendVideoDataUnavailable"); } catch(Exception exc) { Debug.WriteLine(exc.Message); }
                    return;
                }

                this.SaveState(SharingState.TransferInProgress);
            }

            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SaveState(SharingState state)
        {
            string stationSpecifier;
            string protocol;

            ApplicationLocalSettings.HostSettings.LastRunSharingState = new PhSettingValue<SharingState> { Value = state };
            switch (state)
            {
                case SharingState.OutgoingRootApp: { if (this.RCApp != null) { ApplicationLocalSettings.HostSettings.LastRootURL = new PhSettingValue<string> { Value = this.RCApp.StartURL }; } break; }
                case SharingState.HasControlChannel: { ApplicationLocalSettings.HostSettings.LastRootURL = new PhSettingValue<string> { Value = "" }; break; }
            }

            this.SaveErrorState(null);
            stationSpecifier = this.Host.StationSpecifier;
            protocol = $@"{HostProtocolTypes.ProtocolStringForHostProtocol(this.Host.Protocol)}://";
            this.SaveStateGateway(stationSpecifier, protocol, this.Host.Port);
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SaveErrorState(Exception error)
        {
            if (error == null)
            {
                ApplicationLocalSettings.HostSettings.LastErrorMessage = new PhSettingValue<string> { Value = "" };
            }
            else
            {
                ApplicationLocalSettings.HostSettings.LastErrorMessage = new PhSettingValue<string> { Value = error.ToString() };
                this.Host.CloseDispatchConnection();
                this.SaveState(SharingState.Stopped);
            }
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SaveStateGateway(string stationSpecifier, string protocol, int port)
        {
            base.BeginInvokeOnMainThread(delegate { ApplicationLocalSettings.HostSettings.LastSharingAddress = new PhSettingValue<string> { Value = $"{protocol ?? "http://"}{stationSpecifier}:{port}" }; });
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void RefreshSavedState()
        {
            if (this.CurrentState != null && this.CurrentState.OverallState == SharingState.OutgoingRootApp && this.RCApp != null)
            {
                this.CurrentState.Timestamp = DateTime.Now;
                this.CurrentState.CurrentRootURL = this.RCApp.StartURL;
                this.CurrentState.ProcessID = Environment.ProcessId;
                ApplicationLocalSettings.HostSettings.LastRootURL = new PhSettingValue<string> { Value = ApplicationLocalSettings.ProxyPortAppLocalConfigData.HostAppLocalSettings.StartURL0 };
            }

            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SetTimer()
        {
            try
            {
                this.BeginInvokeOnMainThread(delegate
                {
                    this.StateRefreshTimer = new Timer(2000.0);
                    this.StateRefreshTimer.Elapsed += this.OnTimedEvent;
                    this.StateRefreshTimer.AutoReset = true;
                    this.StateRefreshTimer.Enabled = true;
                });
            }
            catch (Exception ex) { Debug.WriteLine(ex.Message); }
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void ResetTimer()
        {
            if (this.StateRefreshTimer != null)
            {
                this.StateRefreshTimer.Stop();
                this.StateRefreshTimer.Start();
            }
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnTimedEvent(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (this.AppConnected || this.ViewerDidConnect)
                {
                    this.RefreshSavedState();
                    this.SaveState(SharingState.TransferInProgress);
                    this.PlatformServices.Environment.LogEvent($"HostFunctions::SaveState status=VideoSent", LogLevel.DBG);
                }
                else
                {
                    this.SaveState(SharingState.Stopped);
                    this.PlatformServices.Environment.LogEvent($"HostFunctions::SaveState status=NoClientConnected", LogLevel.DBG);
                }
            }
            catch (Exception ex) { Debug.WriteLine(ex.Message); }
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SetStopSharingAfterTimer()
        {
            Action action;

            action = delegate
            {
                this.StopSharingAfterTimer = new Timer(5000.0);
                this.StopSharingAfterTimer.Elapsed += this.OnStopSharingAfterTimer;
                this.StopSharingAfterTimer.AutoReset = false;
                this.StopSharingAfterTimer.Enabled = true;
            };

            try
            {
                this.BeginInvokeOnMainThread(action);
            }
            catch(Exception ex) { Debug.WriteLine(ex.Message); }
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void ResetStopSharingAfterTimer()
        {
            if (this.StopSharingAfterTimer != null)
            {
                this.StopSharingAfterTimer.Stop();
                this.StopSharingAfterTimer = null;
            }
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnStopSharingAfterTimer(object sender, ElapsedEventArgs e)
        {
            try
            {
                this.BeginInvokeOnMainThread(delegate { this.StopHostAndFinishBroadcast(null); });
            }
            catch(Exception ex) { Debug.WriteLine(ex.Message); }
            return;
        }
    }
}
