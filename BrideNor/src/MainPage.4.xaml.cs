using System;
using Xamarin.Forms;
using Xamarin.Essentials;
using ModernHttpClient;
using Proxy.Mono.Host;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Forms.PhSettings;
using ProxyPortPlatformInfo;
using ProxyPortCom;
using BrideNor.Interfaces;
using ProxyPortLog;
using System.Net.Http;
using System.Threading.Tasks;
using static Xamarin.Essentials.Permissions;
using ProxyPortNetClient;
using ProxyPortMsgServer;
using System.Web;

namespace BrideNor
{
    public sealed partial class MainPage : ContentPage, IDownloadPermissionsUI
    {
        bool dontUpdateStatusText;
        GatewayConfig activeGatewayCfg;

        bool SharingStatusKnown { set => SharingStatusKnownLabel.Text = (value) ? "1" : "0"; }
        bool SharingStarted { set => SharingStartedLabel.Text = (value) ? "1" : "0"; }
        bool OngoingScreenSharing { set => OngoingScreenSharingLabel.Text = (value) ? "1" : "0"; }
        bool WeLoadedAValidGatewayConfig { set => WeLoadedAValidGatewayConfigLabel.Text = (value) ? "1" : "0"; }
        bool DontUpdateStatusText
        {
            set
            {
                dontUpdateStatusText = value;
                DontUpdateStatusTextLabel.Text = (value) ? "1" : "0";
            }
        }
        GatewayConfig ActiveGatewayCfg
        {
            set
            {
                activeGatewayCfg = value;
                ActiveGatewayCfgLabel.Text = value?.ToDebugString() ?? "NULL";
            }
        }

        public MainPage()
        {
            InitializeComponent();

            PlatformServices.UrlInvocationStringReady += PlatformServices_UrlInvocationStringReady;

            ConfigDownloader.DownloadComplete += ConfigDownloader_DownloadComplete;
            PlatformServices.MDMConfigurationChanged += PlatformServices_MDMConfigurationChanged;
        }

        public void OnSleep()
        {
            DontUpdateStatusText = true;
            base.OnDisappearing();
        }

        protected sealed override void OnAppearing()
        {
            SharingService.DownloadPermissionsUI = this;
            SetupScreen();
            SetStatusText("NOT SHARING", StatusTextPurpose.Connection);
            ScreenSharingToggle.On = false;
            ActiveGatewayCfg = PhSettingsContainer.LoadSavedGateway();
            this.EvaluateODPAvailability();

            SharingStatusKnown = SharingStarted = OngoingScreenSharing = WeLoadedAValidGatewayConfig = false;
            UseScreenBrightnessIfAvailable();
            UseOrientation();
            SharingService.CurrentSharingStateSummary += OnCurrentSharingStateSummary;
            SharingService.DochkShareStateSummary();
            SharingService.DochkForIncompatibleMDMConfiguration();
        }

        protected sealed override void OnDisappearing()
        {
            if (!dontUpdateStatusText)
            {
                SharingService.CurrentSharingStateSummary -= OnCurrentSharingStateSummary;
            }
            SharingService.DownloadPermissionsUI = null;
            base.OnDisappearing();
        }

        private void PlatformServices_UrlInvocationStringReady(object e, EventArgs @as)
        {
            this.LoadSettingsForLastGatewayConfig();
            return;
        }

        private void PlatformServices_MDMConfigurationChanged(object e, EventArgs @as)
        {
            Device.BeginInvokeOnMainThread(() => ApplyMDMConfigurationChange());

            async void ApplyMDMConfigurationChange()
            {
                this.ApplyResetsFromMDMConfig(App.Mdmc);
                if (!App.Mdmc.Enabled)
                {
                    this.ShowActiveGateway();
                }
                else
                {
                    this.LoadSettingsForLastGatewayConfig();
                }

                return;
            }
        }

        void ConfigDownloader_DownloadComplete(object e, ConfigDownloadCompleteEventArgs @as)
        {
            HandleDownloadComplete();
            void HandleDownloadComplete()
            {
                SetupScreen();
                if (@as.ConfigSource != ConfigDownloaderConfigSource.CommandLine && @as.ConfigSource != ConfigDownloaderConfigSource.QRCode)
                {
                    Device.BeginInvokeOnMainThread(() => ProcessDownloadResult());
                }
                return;

                async void ProcessDownloadResult()
                {
                    Task<bool> AskToReuseConfig()
                    {
                        TaskCompletionSource<bool> queryResultHolder = new TaskCompletionSource<bool>();
                        string queryTitle = GetSettingReader(SettingID.LastGatewayConfigSucceeded) as string;
                        string queryMessage = (queryTitle == "1") ? "The QR Code is now deactivated. Do you wish to continue using the service with the previous QR Code?" : "The QR Code is now deactivated. Do you wish to retry using the service with the deactivated QR Code?";
                        string queryYes = (queryTitle == "1") ? "Continue using the same" : "Retry using the same";
                        string queryNo = "Don't use the service";
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            queryResultHolder.SetResult(await DisplayAlert(queryTitle, queryMessage, queryYes, queryNo));
                        });
                        return queryResultHolder.Task;
                    }

                    GatewayConfig latestLoadedGatewayCfg = null;
                    LoadSettingsForGatewayConfigResponse response = @as.Response;
                    if (!response.Succeeded)
                    {
                        WeLoadedAValidGatewayConfig = false;
                        bool retryingSameConfig = false;
                        bool continueUsingPreviousConfig = false;
                        if (@as.ConfigSource == ConfigDownloaderConfigSource.QRCode)
                        {
                            if (await AskToReuseConfig())
                            {
                                if ((string)GetSettingReader(SettingID.LastGatewayConfigSucceeded) == "1")
                                {
                                    continueUsingPreviousConfig = true;
                                }
                                else
                                {
                                    retryingSameConfig = true;
                                }
                            }
                        }
                        if (continueUsingPreviousConfig)
                        {
                            ActiveGatewayCfg = PhSettingsContainer.LoadSavedGateway();
                        }
                        else if (retryingSameConfig)
                        {
                            PhSettingsContainer.SaveGateway(latestLoadedGatewayCfg = response.LatestConfig);
                            App.Mdmc.UpdateFlows();
                            LoadSettingsForLastGatewayConfig();
                        }
                        else
                        {
                            await DisplayAlert("", "Config download Failed: " + response.Message, "OK");
                        }
                    }
                    else if (response.IsNewConfig)
                    {
                        PhSettingsContainer.SaveGateway(latestLoadedGatewayCfg = response.LatestConfig);
                        App.Mdmc.UpdateFlows();
                        LoadSettingsForLastGatewayConfig();
                    }
                    else
                    {
                        App.Mdmc.UpdateFlows();
                        LoadSettingsForLastGatewayConfig();
                    }
                    if (latestLoadedGatewayCfg is object)
                    {
                        await DisplayAlert("", " Previous config :" + (GetSettingReader(SettingID.LastGatewayConfigMessage) as string) + "\n" + activeGatewayCfg?.ToDebugString() + "\n new settings loaded" + latestLoadedGatewayCfg.ToDebugString(), "OK");
                    }
                    else
                    {
                        await DisplayAlert("", " Previous config :" + (GetSettingReader(SettingID.LastGatewayConfigMessage) as string) + "\n" + activeGatewayCfg?.ToDebugString(), "OK");
                    }
                }
            }
        }

        private void ApplyResetsFromMDMConfig(MDMConfiguration e)
        {
            bool HasResetLastLoadedSettings()
            {
                return e.HasResetLastSettings != PhSettingsContainer.LastSettingsHasBeenReset();
            }

            if (HasResetLastLoadedSettings())
            {
                MessageServer.FlushAuxillary();
                ActiveGatewayCfg = null;
                _ = PhSettingsContainer.ResetLastSettings(e.HasResetLastSettings);
                if (e.HasResetLastSettings)
                {
                    DeduceStartSharingButtonState();
                }
            }
        }

        private void ShowActiveGateway()
        {
            ActiveGatewayCfg = PhSettingsContainer.LoadSavedGateway();
            SetStatusText("NOT SHARING", StatusTextPurpose.Connection);
        }

        protected sealed override void OnSizeAllocated(double e, double @as)
        {
            base.OnSizeAllocated(e, @as);
            this.WaitForLayout(() => this.OnOrientationChange(e, @as));
        }

        void OnOrientationChange(double e, double @as)
        {
            SetupScreen();
        }

        private void OnCurrentSharingStateSummary(object e, SharingStateSummaryEventArgs @as)
        {
            DeduceStartSharingButtonState(@as.Summary);
        }

        void SetupScreen()
        {
            if (App.Mdmc.Enabled)
            {
                StartSharingButton.IsEnabled = false;
                ReceivingAppContainer.IsVisible = false;
                SettingsButton.IsVisible = false;
                GatewayConfigTitleLabel.Text = "Default Gateway Configuration";
            }
            else
            {
                StartSharingButton.IsEnabled = true;
                ReceivingAppContainer.IsVisible = true;
                SettingsButton.IsVisible = true;
                GatewayConfigTitleLabel.Text = "Active Gateway Configuration";
            }
        }

        void BeforeSharingStatusKnown()
        {
            SharingStatusKnown = false;
        }

        void AfterSharingStatusKnown()
        {
            SharingStatusKnown = true;
        }

        void BeforeSharingStarted()
        {
            SharingStarted = false;
        }

        void AfterSharingStarted()
        {
            SharingStarted = true;
        }

        void BeforeSharingStopped()
        {

        }

        void AfterSharingStopped()
        {

        }

        void SharingServiceStateToUIAndInstanceState(bool e)
        {
            ScreenSharingToggle.On = e;
            SetStartSharingButtonState(e, "intializing");
        }

        void BeforeLoadSettingsFromUrl()
        {
            OngoingScreenSharing = false;
        }

        void AfterLoadSettingsFromUrl()
        {
            OngoingScreenSharing = true;
        }

        void SetStartSharingButtonState(bool e, string @as)
        {
            if (e)
            {
                StartSharingButton.Text = "STOP SHARING";
                StartSharingButton.BackgroundColor = StartSharingButtonColorStop;
            }
            else
            {
                StartSharingButton.Text = "START SHARING";
                StartSharingButton.BackgroundColor = StartSharingButtonColorModeNormalActivated;
            }
        }

        void DeduceStartSharingButtonState(SharingStateSummary e = null)
        {
            if (e == null)
            {
                SharingService.DochkShareStateSummary();
            }
            else
            {
                bool? configcompliant = SharingService.ActiveConfigurationAvailable(this.Width, this.Height);
                bool? receiversavailable = SharingService.DochkReceiversAvailable();
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (e.SharingState == SharingService.State.ShareStopped)
                    {
                        SharingServiceStateToUIAndInstanceState(false);
                        switch (receiversavailable)
                        {
                            case true:
                                StartSharingButton.IsEnabled = ((bool)configcompliant);
                                SetStatusText("NOT SHARING", StatusTextPurpose.Connection);
                                AfterSharingStopped();
                                break;
                            case false:
                                StartSharingButton.IsEnabled = false;
                                SetStatusText("NOT SHARING", StatusTextPurpose.Connection);
                                break;
                            case null:
                                break;
                        }
                        BeforeSharingStatusKnown();
                    }
                    else
                    {
                        SharingServiceStateToUIAndInstanceState(true);
                        AfterSharingStarted();
                        switch ((configcompliant, receiversavailable))
                        {
                            case (true, true):
                                StartSharingButton.IsEnabled = true;
                                break;
                            case (true, false):
                                if ((string)GetSettingReader(SettingID.UrlString) == "")
                                {
                                    StartSharingButton.IsEnabled = true;
                                }
                                else
                                {
                                    BeforeLoadSettingsFromUrl();
                                }
                                break;
                            case (false, _):
                                StartSharingButton.IsEnabled = true;
                                break;
                        }
                        SetStatusText((string)GetSettingReader(SettingID.SharingStateSummaryText), StatusTextPurpose.Connection);
                        AfterSharingStatusKnown();
                    }
                });
            }
        }

        async void Settings_Clicked(object e, EventArgs @as)
        {
            await Navigation.PushAsync(new Settings());
        }

        void SetStatusText(string e, StatusTextPurpose @as)
        {
            if (dontUpdateStatusText)
            {
                return;
            }
            switch (@as)
            {
                case StatusTextPurpose.Connection:
                    StatusLabelsStack.Children[0].IsVisible = false;
                    Device.BeginInvokeOnMainThread(() => StatusLabel.Text = e);
                    break;
                case StatusTextPurpose.Error:
                    break;
            }
            return;
        }
    }
}
