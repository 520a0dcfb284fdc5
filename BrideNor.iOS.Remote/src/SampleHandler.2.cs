using System;
using System.Threading;
using System.Timers;
using CoreGraphics;
using CoreMedia;
using Foundation;
using BrideNor.Host;
using BrideNor.Interfaces;
using BrideNor.iOS.Common;
using BrideNor.Tcp.Common;
using ProxyPort.Common;
using ProxyPort.Log;
using ReplayKit;
#if VIDEO_TOOLBOX_AVAILABLE
using VideoToolbox;
using CoreVideo;
#endif

using Media.Codec.Video;


namespace BrideNor.iOS.Remote
{
	[Register("SampleHandler")]
	public sealed class SampleHandler : RPBroadcastSampleHandler
	{
		public sealed override void BroadcastStarted(NSDictionary<NSString, NSObject> setupInfo)
		{
			NSString x = new NSString(RCApplication.RemoteControlExtensionContext);
			RemoteInfo remoteInfo = new RemoteInfo()
			{
				ExtensionContext = x.ToString(),
				FinishBroadcast = () => { CallFinishBroadcast(null); },
				ErrorToReport = null,
				ClientStatus = () => PlatformServices
			};
			new ProxyPort.Log.Log()
			{
				ClientID = "Remote",
				ClientVersion = "1.0.0.0",
				DevicePlatform = "iOS",
				AppCenterRegKey = ""
			};
			Log.LogProxyPort(Serilog.Events.LogEventLevel.Debug, "HandlerMessage", "BroadCast Started");
			PlatformServices = new PlatformServices_iOS(remoteInfo);
			LastTimeStateWasSaved = DateTime.Now.AddHours(-1);
			SaveState(SharingState.NotInitialized);

			StartHost();

		}

		//<IGNORE-TEST>
		public sealed override void BroadcastPaused()
		{
			// User has requested to pause the broadcast. Samples will stop being delivered.
			Log.LogProxyPort(Serilog.Events.LogEventLevel.Debug, "BroadCastEvent", "BroadCast Paused");
			SaveState(SharingState.Paused);
		}

		public sealed override void BroadcastResumed()
		{
			// User has requested to resume the broadcast. Samples delivery will resume.
			Log.LogProxyPort(Serilog.Events.LogEventLevel.Debug, "BroadCastEvent", "BroadCast Resumed");
			SaveState(BroadcastFinishedWasCalled ? SharingState.Finishing : SharingState.Broadcasting);
		}
		//</IGNORE-TEST>
		public sealed override void BroadcastFinished()
		{
			// The broadcast is stopped. This can happen either programmatically (when endBroadcast() is called on a broadcast extension from within in the broadcast extension itself), or when the user stops the broadcast through the system's recording UI (e.g., the red location indicator in the iPhone Status Bar).
			// User has requested to finish the broadcast.
			StopHostAndFinishBroadcast(null);
		}

		public sealed override void ProcessSampleBuffer(CMSampleBuffer sampleBuffer, RPSampleBufferType sampleBufferType)
		{
			//Replay kit reports about all activity on device: application sends when app moving to foreground, or even video ads (without sound) 
			//sends once per second when controls center is shown etc
			switch (sampleBufferType)
			{
				case RPSampleBufferType.Video:
					if (!AppConnected)
						return;
					LastSampleBuffer = sampleBuffer;
					LastVideoSampleBufferProcessingRequested = true;
					ProcessLastVideoSampleBuffer();
					break;
				case RPSampleBufferType.AudioApp:
					break;
				case RPSampleBufferType.AudioMic:
					break;
			}
		}

		// Have to process one sample at a time. however we get buffers more often that we can process
		// Process the last one one sample. Ignore other ones
		void ProcessLastVideoSampleBuffer()
		{
			if (LastVideoSampleBufferInProcessing)
			{
				//sample not yet processed
				return;
			}
			if (FirstTimeSampleWasProcessed == DateTime.MinValue)
			{
				FirstTimeSampleWasProcessed = DateTime.Now;
			}

			var localSampleBuffer = LastSampleBuffer;
			if (localSampleBuffer == null)
			{
				Log.LogProxyPort(Serilog.Events.LogEventLevel.Error, "ProcessVideoSampleError", "Received null video sample buffer");
				return;
			}

			LastVideoSampleBufferProcessingRequested = false;
			LastVideoSampleBufferInProcessing = true;
			LastTimeSampleWasProcessed = DateTime.Now;

			try
			{
				bool frameIsInteresting;
				CapturedFrame result = (CapturedFrame)VideoCompression.ProcessSample(localSampleBuffer, out frameIsInteresting);

				if (result != null && frameIsInteresting == true)
				{
					var outputbuffer = result.Buffer;
					int outputsize = result.Length;
					var ticks = result.TimeStamp.Ticks;
					var width = result.Width;
					var height = result.Height;

					Data.Common.StateManager.UploadedData("image_packet", outputbuffer, 0, outputsize);

					var newMessage = new VideoMessage(outputbuffer, 0, outputsize, ticks, width, height);
					int bytes2Send = newMessage.FinalActionOffsetPosition;
					Host.SendData(newMessage.FinalMessageBuf, 0, newMessage.FinalActionOffsetPosition);
				}
				else
				{
					if (result == null) {
						Log.LogProxyPort($"Did not get frame {frameIsInteresting}");
					}
				}
			}
			catch (Exception exc)
			{
				Log.LogProxyPort(Serilog.Events.LogEventLevel.Error, "ProcessVideoSampleErr", messageParameters: new[] { ProxyPort.Common.Utils.ExceptionExtensions.Exc2Log(exc) });
				StopHostAndFinishBroadcast(new InvalidOperationException(Messages.NotHandledError, exc));
				return;
			}
			finally
			{
				LastVideoSampleBufferInProcessing = false;
			}

			if (LastVideoSampleBufferProcessingRequested)
			{
				//recursive call of the sample buffer handler 
				ProcessLastVideoSampleBuffer();
			}
		}

		void StopHostAndFinishBroadcast(Exception errorToReport)
		{
			Log.LogProxyPort(Serilog.Events.LogEventLevel.Debug, "EventStopingBroadCast", errorToReport?.Message);
			if (StopHostRequested)
			{
				CallFinishBroadcast(errorToReport ?? ErrorToReport);
				return;
			}
			StopHostRequested = true;
			ErrorToReport = errorToReport;
			if (errorToReport == null)
			{
				SaveState(SharingState.Finishing);
			}
			else
			{
				SaveErrorState(errorToReport);
			}

			if (this.Host != null)
			{
				Host.StopHost();
			}
			else
			{
				CallFinishBroadcast(errorToReport);
			}
		}

		void CallFinishBroadcast(Exception errorToReport)
		{
			if (BroadcastFinishedWasCalled)
			{
				//say sysytem that finish broadcast was already called - it is a bug, no other variant
				return;
			}
			BroadcastFinishedWasCalled = true;

			if (errorToReport != null)
			{
				NSError err = new NSError(
					new NSString(GetType().Assembly.GetName().Name),//domain name
					990,//error code
					NSDictionary.FromObjectsAndKeys(new NSObject[] { new NSString(errorToReport.Message) }, new NSObject[] { new NSString("Message") })
					);
				FinishBroadcastWithError(err);
			}
			else
			{
				FinishBroadcast();
			}
		}

		void StartHost()
		{
			this.Host = new MobileHost();
			Host.HostStopped += Host_HostStopped;
			Host.ConnectionStateChanged += Host_ConnectionStateChanged;
			Host.RCApplicationStarted += Host_RCApplicationStarted;
			Host.RCApplicationStopped += Host_RCApplicationStopped;
			Host.VideoData += OnGotVideoData;
			Host.VideoDescriptor += OnGotVideoDescriptor;

			Host.StartHost((ex) =>
			{
				if (ex != null)
				{
					StopHostAndFinishBroadcast(new InvalidOperationException(Messages.NotHandledError, ex));
				}
				else
				{
					SaveState(SharingState.Initialized);

				}
			});
			SetTimer();
		}
		void Host_ConnectionStateChanged(object sender, ConnectionStateEventArgs e)
		{
			switch (e.ConnectionInfo.State)
			{
				case MobileHostState.Running:
					CurrentState = SharingStateSummary.Default;
					CurrentState.GatewayDisplayName = e.ConnectionInfo.StationSpecifier;
					CurrentState.ConnectionState = MobileHostState.Running.ToString();
					SaveState(SharingState.Broadcasting);
					SaveStateGateway(
						CurrentState.GatewayDisplayName,
						CurrentState.Protocol,
						CurrentState.Port);
					break;
				case MobileHostState.Connected:
					if (CurrentState == null)
					{
						CurrentState = SharingStateSummary.Default;
						CurrentState.GatewayDisplayName = e.ConnectionInfo.StationSpecifier;
						CurrentState.ConnectionState = MobileHostState.Running.ToString();
					}
					CurrentState.ConnectedClient = e.ConnectionInfo.StationSpecifier;
					CurrentState.ConnectionState = MobileHostState.Running.ToString();
					SaveState(SharingState.Broadcasting);
					break;
				default:
					CurrentState = SharingStateSummary.Default;
					CurrentState.GatewayDisplayName = this.Host.Gateway.StationSpecifier;
					CurrentState.ConnectionState = e.ConnectionInfo.State.ToString();
					SaveState(SharingState.Initialized);
					break;
			}
		}

		void Host_RCApplicationStarted(object sender, RCApplicationStartedEventArgs e)
		{
			if (this.RCApp != null)
			{
				System.Diagnostics.Debug.Assert(false);
				return;
			}
			//start RC Application
			try
			{
				this.RCApp = new RCApplication(PlatformServices, e.RCApplicationPath,
					new RCServices(this.Host, "BroadcastSample"));
				RCApp.OnIncompatibleVersion += RCApp_OnIncompatibleVersion;
				RCApp.OnApplicationError += RCApp_OnApplicationError;
				RCApp.OnStartOutgoing += RCApp_OnStartOutgoing;
				RCApp.OnRestartOutgoing += RCApp_OnRestartOutgoing;
				RCApp.PlatformOptions.BackColor = ProxyPort.Common.ColorDTO.FromArgb(0xff202020);
				RCApp.PlatformOptions.MeshSize = 50;
				if (!RCApp.Start())
				{
					throw new InvalidOperationException(Messages.AccessRemoteApplicationError);
				}
			}
			catch (Exception ex)
			{
				RCApp_OnApplicationError(sender, new RCAppErrorEventArgs
				{
					Exception = ex
				});
				return;
			}
		}

		void Host_RCApplicationStopped(object sender, RCApplicationStoppedEventArgs e)
		{
			ResetTimer();
			StopHostAndFinishBroadcast(new IncomingConnectionRequestCancelledException());
		}

		void Host_HostStopped(object sender, EventArgs e)
		{
			ResetTimer();
			StopHostAndFinishBroadcast(null);
		}

		void RCApp_OnIncompatibleVersion(object sender, EventArgs e)
		{
			StopHostAndFinishBroadcast(new InvalidOperationException(Messages.IncompatibleVersionException));
		}

		void RCApp_OnApplicationError(object sender, RCAppErrorEventArgs e)
		{
			StopHostAndFinishBroadcast(new InvalidOperationException(Messages.AccessRemoteApplicationError));
		}

		void RCApp_OnStartOutgoing(object sender, EventArgs e)
		{
			var configObject = e as RcAppCfgEventArgs;
			string rcCfg = configObject?.RCConfig;
			Log.LogProxyPort("iOS MobileHost Outgoing Event detected" + ((rcCfg == null || rcCfg.Length > 30) ? "" : (" = " + rcCfg)));
			Log.LogProxyPort(Serilog.Events.LogEventLevel.Debug, "Orientation", "Start Outgoing called");
			// Initiate Handling and Input
			var outClient = Host as IClient;
			if (outClient != null)
				outClient.Demand(true);

			var rmtClient = Host as IClient;
			if (rmtClient != null)
				rmtClient.Demand(false);
			System.Diagnostics.Debug.WriteLine("outout2");
		}

		void RCApp_OnRestartOutgoing(object sender, EventArgs e)
		{
			this.Host.SendCommand(BrideNor.Tcp.Common.HostCommand.RestartOutgoing);
		}
		
		void OnGotVideoData(object sender, VideoDataEventArgs e)
		{

			Log.LogProxyPort(Serilog.Events.LogEventLevel.Debug, "HandlerMessage", "Got video data (Back on the Remote)");
		}
		
		void OnGotVideoDescriptor(object sender, VideoDescriptorEventArgs e)
		{

			Log.LogProxyPort(Serilog.Events.LogEventLevel.Debug, "HandlerMessage", "Got video descriptor (Back on the Remote)");
		}
		
		void SaveState(SharingState state)
		{
			if (this.CurrentState == null)
				this.CurrentState = SharingStateSummary.Default;
			this.CurrentState.BroadcastState = state;
			Data.Common.StateManager.SaveSharingState(this.CurrentState);
			LastTimeStateWasSaved = DateTime.Now;
		}

		void SaveErrorState(Exception error)
		{
			if (this.CurrentState == null)
				this.CurrentState = SharingStateSummary.Default;
			this.CurrentState.BroadcastState = SharingState.NotInitialized;
			this.CurrentState.ErrorMessage = error.Message;
			Data.Common.StateManager.SaveSharingState(this.CurrentState);
			LastTimeStateWasSaved = DateTime.Now;
		}

		void SaveStateGateway(string stationSpecifier, string protocol, int port)
		{
			if (this.CurrentState == null)
				this.CurrentState = SharingStateSummary.Default;
			this.CurrentState.GatewayDisplayName = stationSpecifier;
			this.CurrentState.Protocol = protocol;
			this.CurrentState.Port = port;
			Data.Common.StateManager.SaveSharingState(this.CurrentState);
			LastTimeStateWasSaved = DateTime.Now;
		}

		void RefreshSavedState()
		{
			if (Host != null)
			{
				SaveStateGateway(
					this.Host.Gateway.StationSpecifier,
					Host.Protocol,
					Host.Port);
			}
			if (CurrentState != null)
			{
				Data.Common.StateManager.SaveSharingState(this.CurrentState);
			}
			LastTimeStateWasSaved = DateTime.Now;
		}

		void SetTimer()
		{
			// Create a timer with a two second interval.
			StateRefreshTimer = new System.Timers.Timer(2000);
			StateRefreshTimer.Elapsed += OnTimedEvent;
			StateRefreshTimer.AutoReset = true;
			StateRefreshTimer.Enabled = true;
		}

		void ResetTimer()
		{
			if (StateRefreshTimer != null)
			{
				StateRefreshTimer.Stop();
				StateRefreshTimer.Elapsed -= OnTimedEvent;
				StateRefreshTimer = null;
			}
		}

		void OnTimedEvent(Object sender, ElapsedEventArgs e)
		{
			if (!StopHostRequested)
			{
				RefreshSavedState();
			}
		}

		PlatformServices_iOS PlatformServices { get; set; }

		MobileHost Host { get; set; }

		RCApplication RCApp { get; set; }

		bool BroadcastFinishedWasCalled { get; set; }

		bool StopHostRequested { get; set; }

		Exception ErrorToReport { get; set; }

		VideoCompressionSession VideoCompression { get; set; }

		bool AppConnected { get; set; }

		SharingStateSummary CurrentState { get; set; }

		System.Timers.Timer StateRefreshTimer { get; set; }

		CMSampleBuffer LastSampleBuffer { get; set; }

		bool LastVideoSampleBufferInProcessing { get; set; }

		bool LastVideoSampleBufferProcessingRequested { get; set; }

		DateTime FirstTimeSampleWasProcessed { get; set; }

		DateTime LastTimeSampleWasProcessed { get; set; }

		DateTime LastTimeStateWasSaved { get; set; }
	}
}
