using BrideNor.Interfaces;
using Proxy.Mono.Host.PhSettings;
using ReplayKit;

namespace BrideNor
{
    public partial class MainPage : ContentPage, IDownloadPermissionsUI
    {
        private static RPSystemBroadcastPickerView? BroadcastPickerView { get; set; }

        public static void InvokeBroadcastPicker()
        {
        }

        public MainPage()
        {
        }

        public void OnStartButtonHandlerChanged(object? sender, EventArgs e)
        {
        }

        public void OnStartButtonHandlerChanging(object? sender, HandlerChangingEventArgs e)
        {
        }

        public void OnSleep()
        {
        }

        protected override void OnAppearing()
        {
        }

        protected override void OnDisappearing()
        {
        }

        private void PlatformServices_UrlInvocationStringReady(object? sender, EventArgs e)
        {
        }

        private void PlatformServices_MDMConfigurationChanged(object? sender, EventArgs e)
        {
        }

        private void ConfigDownloader_DownloadComplete(object? sender, ConfigDownloadCompleteEventArgs e)
        {
        }

        private void ApplyResetsFromMDMConfig(MDMConfiguration mdmConfig)
        {
        }

        private void ShowActiveGateway()
        {
        }

        protected override void OnSizeAllocated(double width, double height)
        {
        }

        private void OnOrientationChange(double pageWidth, double pageHeight)
        {
        }

        private void StartSharing_Clicked(object? sender, EventArgs args)
        {
        }

        private void OnCurrentSharingStateSummary(object? sender, SharingStateSummaryEventArgs e)
        {
        }

        private void SetupScreen()
        {
        }

        private void BeforeSharingStatusKnown()
        {
        }

        private void AfterSharingStatusKnown()
        {
        }

        private void BeforeSharingStarted()
        {
        }

        private void AfterSharingStarted()
        {
        }

        private void BeforeSharingStopped()
        {
        }

        private void AfterSharingStopped()
        {
        }

        private void SharingServiceStateToUIAndInstanceState(bool sharingServiceRunning)
        {
        }

        private void BeforeLoadSettingsFromUrl()
        {
        }

        private void AfterLoadSettingsFromUrl()
        {
        }

        private void SetStartSharingButtonState(bool enabled, string txt)
        {
        }

        private void DeduceStartSharingButtonState(SharingStateSummary? summary = null)
        {
        }

        private void Settings_Clicked(object? sender, EventArgs args)
        {
        }

        private void SetStatusText(string text, StatusTextPurpose purpose)
        {
        }

        private bool SharingStatusKnown { get; set; }

        private bool SharingStarted { get; set; }

        private bool OngoingScreenSharing { get; set; }

        private bool WeLoadedAValidGatewayConfig { get; set; }

        private bool DontUpdateStatusText { get; set; }

        private GatewayConfig? ActiveGatewayCfg { get; set; }
    }
}
