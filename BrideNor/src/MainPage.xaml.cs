using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using System.Threading.Tasks;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;

using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Host.PhServer;

using BrideNor.Interfaces;


namespace BrideNor
{
	public partial class MainPage : ContentPage, IDownloadPermissionsUI
	{
		enum StatusTextPurpose {
			Info,
			Error
		}
		private const int TimeToWaitForSettingsDownloadSec = 15;
		private const ulong LogFlagSettingsUI = 0x200000UL;
		private DownloadGatewayConfigs ConfigDownloader = new DownloadGatewayConfigs();
		private double PageWidth;
		private double PageHeight;

		public MainPage()
		{
			InitializeComponent();

			SetupScreen();

			SharingStarted = false;
		}

		public void OnStartButtonHandlerChanged(object sender, EventArgs e) { }
		public void OnStartButtonHandlerChanging(object sender, HandlerChangingEventArgs e) {
			_ = e.OldHandler;
		}

		public void OnSleep() {
			Log.WriteInfo(LogFlagSettingsUI, "OnSleep Called");
			OngoingScreenSharing = false;
		}

		protected override void OnAppearing() {
			Log.WriteInfo(LogFlagSettingsUI, "OnAppearing Called");
			base.OnAppearing();

			BeforeSharingStatusKnown();

			PlatformServices.UrlInvocationStringReady += PlatformServices_UrlInvocationStringReady;

			ConfigDownloader.DownloadComplete += ConfigDownloader_DownloadComplete;

			PlatformServices.MDMConfigurationChanged += PlatformServices_MDMConfigurationChanged;
			if (!LoadGatewaySettingsFromMDMConfigOrInvocationUrlAsync())
				ShowActiveGateway();
			PlatformServices.SubscribeForMDMConfigurationChange();

			host_name.Text = HostSettings.NetworkName;

			ScreenSharingServices.CurrentSharingStateSummary += OnCurrentSharingStateSummary;
			ScreenSharingServices.StartStateRefresh();
		}


		protected override void OnDisappearing() {
			Log.WriteInfo(LogFlagSettingsUI, "OnDisappearing Called");

			PlatformServices.UnsubscribeFromMDMConfigurationChange();

			PlatformServices.UrlInvocationStringReady -= PlatformServices_UrlInvocationStringReady;

			ConfigDownloader.DownloadComplete -= ConfigDownloader_DownloadComplete;

			PlatformServices.MDMConfigurationChanged -= PlatformServices_MDMConfigurationChanged;

			ScreenSharingServices.StopStateRefresh();
			ScreenSharingServices.CurrentSharingStateSummary -= OnCurrentSharingStateSummary;

			base.OnDisappearing();
		}

		private void PlatformServices_UrlInvocationStringReady(object sender, EventArgs e) {
			LoadGatewaySettingsFromMDMConfigOrInvocationUrlAsync();
		}

		private void PlatformServices_MDMConfigurationChanged(object sender, EventArgs e) {
			App.MDMConfigurationWasLoadedOnThisLaunch = false;
			LoadGatewaySettingsFromMDMConfigOrInvocationUrlAsync();
		}

		private bool LoadGatewaySettingsFromMDMConfigOrInvocationUrlAsync() {

			MDMConfiguration mdmConfig = GetNewMDMConfiguration();

			string invocationUrl = PlatformServices.GetUrlInvocationString(true);
			if (!string.IsNullOrEmpty(invocationUrl)) {
				if (SharingStarted || (DeviceInfo.Platform == DevicePlatform.Android && StatRptMobile.HasInstance && StatRptMobile.Instance.IsActive)) {
					DisplayAlert("Wrong state", "If you want to launch connection to the new Gateway, stop ongoing connection first.", "OK");
					if (null != mdmConfig)
						App.MDMConfigurationWasLoadedOnThisLaunch = false;
					return false;
				}
			}

			if (null != mdmConfig) {
				if (SharingStarted || (DeviceInfo.Platform == DevicePlatform.Android && StatRptMobile.HasInstance && StatRptMobile.Instance.IsActive)) {
					App.MDMConfigurationWasLoadedOnThisLaunch = false;
					return false;
				}
			}

			if (null != mdmConfig
				&& string.IsNullOrEmpty(mdmConfig.ExternalSettingsUrl) && string.IsNullOrEmpty(mdmConfig.InternalSettingsUrl)) {
				// This is the most likely scenario: UEM/Security Mgmt Server pushed the config,
				// but caused no reload of the current settings portion.
				ApplyResetsFromMDMConfig(mdmConfig);
				HostSettings.LastMDMConfiguration = mdmConfig;
				mdmConfig = null;
			}

			// here we have 4 cases:
			// if (mdmConfigUrl == null && invocationUrl == null) -  nothing to do
			// if (mdmConfigUrl != null && invocationUrl == null) - calling JSON from MDM 
			// if (mdmConfigUrl == null && invocationUrl != null) - user entered invocation URL
			// if (mdmConfigUrl != null && invocationUrl != null) - calling JSON from MDM 
			if (string.IsNullOrEmpty(mdmConfig?.ExternalSettingsUrl) && string.IsNullOrEmpty(mdmConfig?.InternalSettingsUrl) && string.IsNullOrEmpty(invocationUrl)) {
				return false;
			} else {
				BeforeLoadSettingsFromUrl();
				if (ConfigDownloader.DownloadFromMDMAndInvocationUrl(mdmConfig, invocationUrl, this))
					return true;
			}

			AfterLoadSettingsFromUrl();
			return false;
		}

		private void ConfigDownloader_DownloadComplete(object sender, ConfigDownloadCompleteEventArgs e) {
			MainThread.BeginInvokeOnMainThread(async () => {
				await FinishLoadingSettingsFromUrl(e.MDMConfiguration, e.ExternalResult, e.InternalResult, e.InvocationUrl, e.InvocationUrlResult);
			});
		}

		public Task<bool> AskForPermission(int permissionId, string title, string message, string accept, string cancel) {
			return MainThread.InvokeOnMainThreadAsync(() => DisplayAlert(title, message, accept, cancel));
		}

		private MDMConfiguration GetNewMDMConfiguration() {
			MDMConfiguration newMDMConfiguration = PlatformServices.GetMDMConfiguarion();
			if (null != newMDMConfiguration) {
				if (!App.MDMConfigurationWasLoadedOnThisLaunch) {
					App.MDMConfigurationWasLoadedOnThisLaunch = true;
					return newMDMConfiguration; // Cannot return null here: the settings will be loaded into the empty StGWs
				}
			} else {
				HostSettings.LastMDMConfiguration = null;
			}
			return null;
		}

		private async Task FinishLoadingSettingsFromUrl(MDMConfiguration mdmConfig, ConfigDownloadResult externalResult, ConfigDownloadResult internalResult, string invocationUrl, ConfigDownloadResult invocationUrlResult) {
			Log.WriteInfo(LogFlagSettingsUI, "FinishLoadingSettingsFromUrl Called.");

			bool MDMConfigSuccess = false;
			Exception mdmConfigError = null;
			if (!string.IsNullOrEmpty(mdmConfig?.ExternalSettingsUrl) && null != externalResult) {
				if (null == externalResult.Error && null != externalResult.JSON) {
					ApplyResetsFromMDMConfig(mdmConfig);

					mdmConfigError = MergeSettingsFromJSON(externalResult.JSON);
					MDMConfigSuccess = null == mdmConfigError;
				} else {
					mdmConfigError = externalResult.Error;
				}
			}
			Exception internalMdmConfigError = null;
			if (!MDMConfigSuccess) {
				if (!string.IsNullOrEmpty(mdmConfig?.InternalSettingsUrl) && null != internalResult) {
					if (null == internalResult.Error && null != internalResult.JSON) {
						ApplyResetsFromMDMConfig(mdmConfig);

						internalMdmConfigError = MergeSettingsFromJSON(internalResult.JSON);
						MDMConfigSuccess = null == internalMdmConfigError;
					} else {
						internalMdmConfigError = internalResult.Error;
					}
				}
			}

			if (MDMConfigSuccess) { // MDMConfig Load Success
				mdmConfig.ProcessingError = null;
				HostSettings.LastMDMConfiguration = mdmConfig;
			} else {
				if (!string.IsNullOrEmpty(mdmConfig?.ExternalSettingsUrl) || !string.IsNullOrEmpty(mdmConfig?.InternalSettingsUrl)) { // MDMConfig Load Error
					if (null != mdmConfigError) {
						mdmConfig.ProcessingError = mdmConfigError;
						await DisplayAlert("Failed to load settings from MDM Configuration", mdmConfigError.Message ?? "", "OK");
					} else if (null != internalMdmConfigError) {
						mdmConfig.ProcessingError = internalMdmConfigError;
						await DisplayAlert("Failed to load settings from MDM Configuration", internalMdmConfigError.Message ?? "", "OK");
					} else {

						// Should never happen
						mdmConfig.ProcessingError = new Host.FailedLoadSettingsException("Unknown Error.");
						await DisplayAlert("Failed to load settings from MDM Configuration", "Unknown Error.", "OK");
					}
					HostSettings.LastMDMConfiguration = mdmConfig;
				}
			}

			bool invocationURLSettingsLoaded = false;
			Exception invocationUrlError = null;
			if (!string.IsNullOrEmpty(invocationUrl)) {
				if (null != invocationUrlResult) {
					if (null == invocationUrlResult.Error && null != invocationUrlResult.JSON) {
						invocationUrlError = MergeSettingsFromJSON(invocationUrlResult.JSON);
						invocationURLSettingsLoaded = null == invocationUrlError;
					} else {
						invocationUrlError = invocationUrlResult.Error;
					}
				} else {
					invocationUrlError = new Exception("Unknown Error. Try clicking 'SHARE' URL on Web Console's Landing Page again.");
				}
			}
			if (!string.IsNullOrEmpty(invocationUrl) && !invocationURLSettingsLoaded) {
				await DisplayAlert("Failed to load settings from the Web Console", invocationUrlError?.Message ?? "", "OK");
			}

			AfterLoadSettingsFromUrl();

			if (WeLoadedAValidGatewayConfig && invocationURLSettingsLoaded) {
				WeLoadedAValidGatewayConfig = false;
				if (!SharingStarted && !OnIOSBefore12_4_1() && null != ActiveGatewayCfg)
					await StartSharing();
			}
		}

		private void ApplyResetsFromMDMConfig(MDMConfiguration mdmConfig) {
			if (mdmConfig.ResetSettings) { //apppy reset settings
				Proxy.Mono.Host.PhSettings.Settings.Instance.ExtensionTags = new Proxy.Mono.Utility.PrxCom.Record();
				Proxy.Mono.Host.PhSettings.Settings.Instance.GatewayConfigs.Clear();
				HostSettings.SaveToConfig();
			} else if (mdmConfig.ResetGateways) { //apppy reset gateway only
				Proxy.Mono.Host.PhSettings.Settings.Instance.GatewayConfigs.Clear();
				HostSettings.SaveToConfig();
			}
		}

		private Exception MergeSettingsFromJSON(string json) {
			Log.WriteInfo(LogFlagSettingsUI, "MergeSettingsFromJSON JSON: {0}.", json);
			try {
				DbDirectory dbDirectory = new DbDirectory();
				Proxy.Mono.Host.PhSettings.Settings tmpPhSettings = new Proxy.Mono.Host.PhSettings.Settings();
				tmpPhSettings.Init(dbDirectory);
				tmpPhSettings.InitializePlatform(Proxy.Mono.Common.Host.HostModuleState.Instance.ServerPlatform);
				tmpPhSettings.InitializeMode(Proxy.Mono.Common.Host.HostModuleState.Instance.ServerMode);
				tmpPhSettings.LoadSettings(json);

				for (int i = tmpPhSettings.GatewayConfigs.Count - 1; i >= 0; i--) {
					GatewayConfig new_cfg = tmpPhSettings.GatewayConfigs[i];
					if (!new_cfg.Protocol.StartsWith("UDP") && !new_cfg.Protocol.StartsWith("IP")) {
						GatewayConfig existing_cfg = Proxy.Mono.Host.PhSettings.Settings.Instance.GatewayConfigs.Find(x => x.StationSpecifier == new_cfg.StationSpecifier && x.Protocol == new_cfg.Protocol && x.Port == new_cfg.Port);
						if (null != existing_cfg) {//existing cfg found: just move it to the top
							Proxy.Mono.Host.PhSettings.Settings.Instance.GatewayConfigs.Delete(existing_cfg);
							Proxy.Mono.Host.PhSettings.Settings.Instance.GatewayConfigs.Insert(0, existing_cfg);
						} else {//existing cfg did not exist; add a new one to the top of the list
							GatewayConfig cfg = new GatewayConfig(new_cfg);
							Proxy.Mono.Host.PhSettings.Settings.Instance.GatewayConfigs.Insert(0, cfg);
						}
						WeLoadedAValidGatewayConfig = true;
					}
				}
				//move preferred gateway to the top
				if (null != tmpPhSettings.PreferredGatewayConfig && !string.IsNullOrEmpty(tmpPhSettings.PreferredGatewayConfig.Stationspecifier)) {
					GatewayConfig existing_cfg = Proxy.Mono.Host.PhSettings.Settings.Instance.GatewayConfigs.Find(x => x.StationSpecifier == tmpPhSettings.PreferredGatewayConfig.Stationspecifier && x.Protocol == tmpPhSettings.PreferredGatewayConfig.Protocol && x.Port == tmpPhSettings.PreferredGatewayConfig.Port);
					if (null != existing_cfg) {
						Proxy.Mono.Host.PhSettings.Settings.Instance.GatewayConfigs.Delete(existing_cfg);
						Proxy.Mono.Host.PhSettings.Settings.Instance.GatewayConfigs.Insert(0, existing_cfg);
					}
				}

				Dictionary<string, string> inTags = tmpPhSettings.ExtensionTagsAsDictionary;
				Dictionary<string, string> localTags = Proxy.Mono.Host.PhSettings.Settings.Instance.ExtensionTagsAsDictionary;
				foreach (KeyValuePair<string, string> tag in inTags) {
					if (localTags.ContainsKey(tag.Key)) {
						localTags[tag.Key] = tag.Value;
					} else {
						localTags.Add(tag.Key, tag.Value);
					}
				}
				Proxy.Mono.Host.PhSettings.Settings.Instance.ExtensionTagsAsDictionary = localTags;

				HostSettings.SaveToConfig();
			} catch (Exception ex) {
				Log.WriteError(LogFlagSettingsUI, "MergeSettingsFromJSON Failed to load and merge json. Error: {0}", ex);
				return new Host.FailedLoadSettingsException($"Failed to load and merge json. Error: {ex.Message}");
			}
			return null;
		}

		private void ShowActiveGateway() {
			ActiveGatewayCfg = HostSettings.GetActiveGatewayCfg();
			if (null != ActiveGatewayCfg) {
				active_gateway.Text = ActiveGatewayCfg.StationSpecifier ?? "";
				if (0 != ActiveGatewayCfg.Port)
					active_gateway_protocol_port.Text = $"{ActiveGatewayCfg.Protocol} {ActiveGatewayCfg.Port}";
				else
					active_gateway_protocol_port.Text = ActiveGatewayCfg.Protocol ?? "";
			} else {
				active_gateway.Text = "No Gateway: Visit the Web Console URL and click SHARE";
				active_gateway_protocol_port.Text = "";
			}
			DeduceStartSharingButtonState();
		}

		protected override void OnSizeAllocated(double width, double height) {
			base.OnSizeAllocated(width, height); //must be called
			if (PageWidth != width || PageHeight != height) {
				PageWidth = width;
				PageHeight = height;
				OnOrientationChange(PageWidth, PageHeight);
			}
		}
		private void OnOrientationChange(double pageWidth, double pageHeight) {
			var newOrientation = PageWidth > PageHeight;

			stackL.RowDefinitions[0].Height = newOrientation ? new GridLength(0, GridUnitType.Absolute) : new GridLength(1, GridUnitType.Star);
			top_logo.IsVisible = !newOrientation;

			box1.IsVisible = !newOrientation;
			box2.IsVisible = !newOrientation;
		}

		async void StartSharing_Clicked(object sender, EventArgs args) {
			Log.WriteInfo(LogFlagSettingsUI, "StartSharing_Clicked Called");
			await StartSharing();
		}

		private async Task StartSharing() {
			Log.WriteInfo(LogFlagSettingsUI, "StartSharing Called");
			if (!SharingStarted) {
				Log.WriteInfo(LogFlagSettingsUI, "StartSharing Starting Sharing");

				DontUpdateStatusText = false;
				BeforeSharingStarted();
				await Task.Run(() => {
					// Start countdown on native platform (see iOS)
					ScreenSharingServices.StartSharing(SharingType.ScreenSharing);
				});
			} else {
				Log.WriteInfo(LogFlagSettingsUI, "StartSharing Stopping Sharing");

				BeforeSharingStopped();
				await Task.Run(() => {
					ScreenSharingServices.StopSharing();
				});
			}
		}

		void OnCurrentSharingStateSummary(object sender, SharingStateSummaryEventArgs e) {
			if (SharingState.Error == e.Summary.LastState)
				Log.WriteError(LogFlagSettingsUI, "OnCurrentSharingStateSummary State changed to Error: {0} - {1} - 0x{2:X}", e.Summary.LastError, e.Summary.LastError.Message, e.Summary.LastError.HResult);
			else 
				Log.WriteInfo(LogFlagSettingsUI, "OnCurrentSharingStateSummary State changed to: {0}", e.Summary.LastState);

			AfterSharingStatusKnown();
			if (OnIOSBefore12_4_1() && null != ActiveGatewayCfg && null != e.Summary.GatewayStationSpecifier &&
					(ActiveGatewayCfg.StationSpecifier != e.Summary.GatewayStationSpecifier || ActiveGatewayCfg.Protocol != e.Summary.GatewayProtocol || ActiveGatewayCfg.Port != e.Summary.GatewayPort)) { //IOS pre-12.4.1
				SetStatusText("DISCONNECTED", StatusTextPurpose.Info);
				AfterSharingStopped();
				return; //ignore state update
			}	

			switch (e.Summary.LastState) {
				case SharingState.ServiceStarting:
					SetStatusText("CONNECTING", StatusTextPurpose.Info);
					break;
				case SharingState.ServiceStarted:
					SetStatusText("CONNECTING", StatusTextPurpose.Info);
					AfterSharingStarted();//IOS fix
					OngoingScreenSharing = false;
					break;
				case SharingState.ReverseConnectionClosing:
					SetStatusText("DISCONNECTED", StatusTextPurpose.Info);
					break;
				case SharingState.ServiceStopping:
					SetStatusText("DISCONNECTED", StatusTextPurpose.Info);
					AfterSharingStopped();//IOS fix
					OngoingScreenSharing = false;
					break;
				case SharingState.ReverseConnectionConnectingToGateway:
					SetStatusText(OngoingScreenSharing ? "SHARING" : "CONNECTING", StatusTextPurpose.Info);
					break;
				case SharingState.SharingStarted:
					SetStatusText("SHARING", StatusTextPurpose.Info);
					OngoingScreenSharing = true;
					break;
				case SharingState.ReverseConnectionEstablished:
				case SharingState.SharingStopped:
				case SharingState.ReverseConnectionClosed:
					SetStatusText(e.Summary.ReverseConnectionEstablished ? "CONNECTED" : "DISCONNECTED", StatusTextPurpose.Info);
					OngoingScreenSharing = false;
					break;
				case SharingState.ServiceStopped:
				case SharingState.UserDidntAllowScreenSharing:
					SetStatusText("DISCONNECTED", StatusTextPurpose.Info);
					AfterSharingStopped();
					break;
				case SharingState.Error:
					SetStatusText($"Error: {e.Summary.LastError.Message}", StatusTextPurpose.Error);
					if (DeviceInfo.Platform != DevicePlatform.iOS) //waiting for iOS tile events disconnected msg
						DontUpdateStatusText = true;
					break;
				case SharingState.None:
					SetStatusText("DISCONNECTED", StatusTextPurpose.Info);
					break;
				default:
					break;
			}

			if (e.Summary.ServiceRunning && !SharingStarted) { //the service was started externally
				SharingServiceStateToUIAndInstanceState(true);
			} else if (!e.Summary.ServiceRunning && SharingStarted) { //the service was stoped externally
				SharingServiceStateToUIAndInstanceState(false);
			} else if (OnIOS12_4_1()) {
				SharingServiceStateToUIAndInstanceState(e.Summary.ServiceRunning);
			}

			DeduceStartSharingButtonState(e.Summary);
		}

		private void SetupScreen() {
			if (OnIOSBefore12_4_1()) {
				start_sharing.IsVisible = false;
				sharing_label.IsVisible = true;
			} else {
				start_sharing.IsVisible = true;
				sharing_label.IsVisible = false;
			}
		}
		private void BeforeSharingStatusKnown() {
			if (!OnIOS12_4_1())
				return;
			SetStartSharingButtonState(true, "Start/Stop sharing");
			start_sharing.IsEnabled = true;
			SharingStatusKnown = true;
		}

		private void AfterSharingStatusKnown() {
			if (!OnIOS12_4_1())
				return;
			SharingStatusKnown = false;
		}


		private void BeforeSharingStarted() {
			if (OnIOS())
				return;
			SharingStarted = true;
			SetStartSharingButtonState(false);
			Settings.IsEnabled = false;
		}

		private void AfterSharingStarted() {
			if (OnIOS())
				return;
			SetStartSharingButtonState(true, "Stop sharing");
		}


		private void BeforeSharingStopped() {
			if (OnIOS())
				return;
			SetStartSharingButtonState(false);
		}

		private void AfterSharingStopped() {
			if (OnIOS())
				return;
			SharingStarted = false;
			SetStartSharingButtonState(true, "Start sharing");
			Settings.IsEnabled = true;
		}

		private void SharingServiceStateToUIAndInstanceState(bool sharingServiceRunning) {
			if (OnIOSBefore12_4_1())
				return;
			if (sharingServiceRunning) {
				SharingStarted = true;
				SetStartSharingButtonState(true, "Stop sharing");
				Settings.IsEnabled = false;
			} else {
				SharingStarted = false;
				SetStartSharingButtonState(true, "Start sharing");
				Settings.IsEnabled = true;
			}
		}

		private void BeforeLoadSettingsFromUrl() {
			active_gateway.Text = "Loading 'Settings' from the Web Console...";
			active_gateway_protocol_port.Text = "";
			Settings.IsEnabled = false;
			SetStartSharingButtonState(false);
		}

		private void AfterLoadSettingsFromUrl() {
			Settings.IsEnabled = true;
			ShowActiveGateway();
		}

		private void SetStartSharingButtonState(bool enabled, string txt = null) {
			if (OnIOSBefore12_4_1()) // IOS before 12.4.1
				return;
			start_sharing.IsEnabled = enabled;
			if (!string.IsNullOrWhiteSpace(txt))
				start_sharing.Text = txt;
		}

		private void DeduceStartSharingButtonState(SharingStateSummary summary = null) {
			if (OnIOSBefore12_4_1()) // IOS before 12.4.1
				return;
			if (null == ActiveGatewayCfg)
				start_sharing.IsEnabled = false;
			else 
				start_sharing.IsEnabled = null == summary || summary.LastState < SharingState.ServiceStarting || (summary.LastState >= SharingState.ServiceStarted && summary.LastState < SharingState.ServiceStopping);
		}

		async void Settings_Clicked(object sender, EventArgs args) {
			await Navigation.PushAsync(new Settings());
		}

		private void SetStatusText(string text, StatusTextPurpose purpose) {
			if (DontUpdateStatusText)
				return;

			switch (purpose) {
				case StatusTextPurpose.Info:
					status.Text = text;
					status_error.Text = "";
					status_error.IsVisible = false;
					break;
				case StatusTextPurpose.Error:
					status.Text = "ERROR";
					status_error.Text = text;
					status_error.IsVisible = true;
					break;
				default:
					break;
			}
		}

		private bool OnIOS12_4_1() {
			if (DeviceInfo.Platform != DevicePlatform.iOS)
				return false;

			return PlatformInfo.PlatformVersion >= Version.Parse("12.4.1");
		}

		private bool OnIOSBefore12_4_1() {
			if (DeviceInfo.Platform != DevicePlatform.iOS)
				return false;

			return PlatformInfo.PlatformVersion < Version.Parse("12.4.1");
		}
		private bool OnIOS() {
			return DeviceInfo.Platform == DevicePlatform.iOS;
		}

		public IPlatformServices PlatformServices { get { return (Application.Current as App).PlatformServices; } }
		private Proxy.Mono.Utility.PrxConfig.IPrxConfigHandler Config { get { return (Application.Current as App).Config; } }
		private Proxy.Mono.Utility.PrxPlatformInfo.IPrxPlatformInfoHandler PlatformInfo { get { return (Application.Current as App).PlatformInfo; } }
		private IScreenSharingServices ScreenSharingServices { get { return (Application.Current as App).ScreenSharingServices; } }
		private Host.MobileSettings HostSettings { get { return (Application.Current as App).HostSettings; } }

		private bool SharingStatusKnown { get; set; }
		private bool SharingStarted { get; set; }
		private bool OngoingScreenSharing { get; set; }

		private bool WeLoadedAValidGatewayConfig { get; set; }

		private bool DontUpdateStatusText { get; set; }

		private GatewayConfig ActiveGatewayCfg { get; set; }

		Proxy.Mono.Utility.PrxLog.InstanceLogger instanceLogger;
		private Proxy.Mono.Utility.PrxLog.InstanceLogger Log {
			get {
				return instanceLogger ?? (instanceLogger = new Proxy.Mono.Utility.PrxLog.InstanceLogger(DebugLogger.Log, this));
			}
		}
	}
}
