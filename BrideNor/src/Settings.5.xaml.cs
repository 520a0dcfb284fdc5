using ProxyPortHostInterfaces;
using ProxyPortNetClient;
using Proxy.Mono.Host;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Forms.PhSettings;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrideNor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public sealed partial class Settings : ContentPage
    {
        public Settings()
        {
            InitializeComponent();
            CorruptedSettingsRecoveryCounter.Text = "Lifetime corrupted-settings-recovery count: " + PhSettingsContainer.CorruptedSettingsRecoveryCount;
            GatewayAPILevel.Text = "Gateway Java old API compatibility: " + PhSettingsContainer.GatewayJavaOldAPICompatibility.ToString();
        }

        void Bitrate_SelectedIndexChanged(object e, EventArgs @as)
        {
            if (BitrateUI.IsUserInteracted())
            {
                PhSettingsContainer.SetSetting(SettingID.Bitrate, (int)((Picker)Bitrate.Children[1]).SelectedItem);
            }
        }

        private void PreventSleep_Toggled(object e, ToggledEventArgs @as)
        {
            PhSettingsContainer.SetSetting(SettingID.PreventScreenSleep, PreventSleepWhenSharing.IsToggled);
        }

        private void DisconnectIfNobodyConnectsAfter_SelectedIndexChanged(object e, EventArgs @as)
        {
            if (DisconnectIfNobodyConnectsAfterUI.IsUserInteracted())
            {
                PhSettingsContainer.SetSetting(SettingID.DisconnectIfNobodyConnectsAfterSeconds, (int)((Picker)DisconnectIfNobodyConnectsAfter.Children[1]).SelectedItem);
            }
        }

        private void DisconnectWhenAllViewersLeftAfter_SelectedIndexChanged(object e, EventArgs @as)
        {
            if (DisconnectWhenAllViewersLeftAfterUI.IsUserInteracted())
            {
                PhSettingsContainer.SetSetting(SettingID.DisconnectWhenAllViewersLeftAfterSeconds, (int)((Picker)DisconnectWhenAllViewersLeftAfter.Children[1]).SelectedItem);
            }
        }

        async void ManageGateway_Clicked(object e, EventArgs @as)
        {
            await Navigation.PushAsync(new ManageGateway());
        }

        async void ExtensionTags_Clicked(object e, EventArgs @as)
        {
            await Navigation.PushAsync(new ExtensionTags());
        }

        async void MDMConfig_Clicked(object e, EventArgs @as)
        {
            await Navigation.PushAsync(new ViewMDMConfig());
        }

        async void Logging_Clicked(object e, EventArgs @as)
        {
            await Navigation.PushAsync(new Settings_Logging());
        }
    }
}
