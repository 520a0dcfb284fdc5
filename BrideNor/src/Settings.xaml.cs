using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Maui.ApplicationModel;
using System.Linq;
using BrideNor.Host;

namespace BrideNor
{
    public partial class Settings : ContentPage
    {
		///<summary>Map from text to value in minutes. Timeout of -1 means no timeout.</summary>
		private static readonly Dictionary<string, int> DisconnectIfNobodyConnectsTimeoutValues = new Dictionary<string, int>()
		{
			{"5 min", 5 },
			{"10 min", 10 },
			{"20 min", 20 },
			{"Never", -1 },
		};

		///<summary>Map from text to value in minutes. Timeout of -1 means no timeout.</summary>
		private static readonly Dictionary<string, int> DisconnectWhenAllViewersLeftTimeoutValues = new Dictionary<string, int>()
		{
			{"1 min", 1 },
			{"2 min", 2 },
			{"5 min", 5 },
			{"10 min", 10 },
			{"Never", -1 },
		};

		public Settings()
        {
            InitializeComponent();
            version.Text = "Version: " + HostSettings.HostVersion.ToString(3);

            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                connectionSection.Remove(preventSleepCell);
            }
            else
            {
                preventSleep.IsToggled = HostSettings.PreventSleep;
                preventSleep.Toggled += PreventSleep_Toggled;
            }

            foreach (string key in DisconnectIfNobodyConnectsTimeoutValues.Keys)
            {
                disconnectIfNobodyConnectsAfter.Items.Add(key);
            }
            disconnectIfNobodyConnectsAfter.SelectedItem = HostSettings.DisconnectIfNobodyConnectsAfter == -1 ? "Never" : $"{HostSettings.DisconnectIfNobodyConnectsAfter} min";
            disconnectIfNobodyConnectsAfter.SelectedIndexChanged += DisconnectIfNobodyConnectsAfter_SelectedIndexChanged;

			foreach (string key in DisconnectWhenAllViewersLeftTimeoutValues.Keys)
			{
				disconnectWhenAllViewersLeftAfter.Items.Add(key);
			}
			disconnectWhenAllViewersLeftAfter.SelectedItem = HostSettings.DisconnectWhenAllViewersLeftAfter == -1 ? "Never" : $"{HostSettings.DisconnectWhenAllViewersLeftAfter} min";
			disconnectWhenAllViewersLeftAfter.SelectedIndexChanged += DisconnectWhenAllViewersLeftAfter_SelectedIndexChanged;

            foreach (VideoBitrate b in VideoSettingsConversions.BitrateList)
            {
                bitrate.Items.Add(VideoSettingsConversions.VideoBitrateToString(b));
            }
            bitrate.SelectedItem = VideoSettingsConversions.VideoBitrateToString(HostSettings.VideoSettings.Bitrate);
            bitrate.SelectedIndexChanged += Bitrate_SelectedIndexChanged;
        }

		private void Bitrate_SelectedIndexChanged(object sender, EventArgs e)
		{
            HostSettings.VideoSettings = new VideoSettings(VideoSettingsConversions.StringToVideoBitrate((string)bitrate.SelectedItem));
		}

		private void PreventSleep_Toggled(object sender, ToggledEventArgs e)
        {
            HostSettings.PreventSleep = preventSleep.IsToggled;
        }

        private void DisconnectIfNobodyConnectsAfter_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (DisconnectIfNobodyConnectsTimeoutValues.ContainsKey((string)disconnectIfNobodyConnectsAfter.SelectedItem))
            {
                HostSettings.DisconnectIfNobodyConnectsAfter = DisconnectIfNobodyConnectsTimeoutValues[(string)disconnectIfNobodyConnectsAfter.SelectedItem];
            }
        }

		private void DisconnectWhenAllViewersLeftAfter_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (DisconnectWhenAllViewersLeftTimeoutValues.ContainsKey((string)disconnectWhenAllViewersLeftAfter.SelectedItem))
			{
				HostSettings.DisconnectWhenAllViewersLeftAfter = DisconnectWhenAllViewersLeftTimeoutValues[(string)disconnectWhenAllViewersLeftAfter.SelectedItem];
			}
		}

		async void ManageGateway_Clicked(object sender, EventArgs args)
        {
            await Navigation.PushAsync(new ConfigureGateways());
        }

        async void ExtensionTags_Clicked(object sender, EventArgs args)
        {
            await Navigation.PushAsync(new ConfigureExtensionTags());
        }

        async void MDMConfig_Clicked(object sender, EventArgs args)
        {
            await Navigation.PushAsync(new ViewMDMConfig());
        }

        async void Logging_Clicked(object sender, EventArgs args)
        {
            await Navigation.PushAsync(new Settings_Logging());
        }

        MobileSettings HostSettings => (Application.Current as App).HostSettings;
    }
}
