using Proxy.Mono.Common;
using Proxy.Mono.Common.PortConfig;
using Proxy.Mono.Common.PortPlatformInfo;

namespace BrideNor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Settings : ContentPage
    {
        public Settings()
        {
            InitializeComponent();

            var config = PlatformServices.Singleton.LoadConfigManager();

            version.Text = $"Version {config.getApplicationVersion()}";
            disconnectWhenAllViewersLeftAfter.SelectedIndex = config.getDisconnectWhenAllViewersLeftAfterIndex(out _);
            disconnectIfNobodyConnectsAfter.SelectedIndex = config.getDisconnectIfNobodyConnectsAfterIndex(out _);
            preventSleep.IsToggled = config.getPreventSleep(out _);
            preventSleepCell.Text = $"Prevent sleep: {(preventSleep.IsToggled ? "on" : "off")}";
            bitrate.SelectedIndex = config.getBitrateIndex(out _);
            connectionSection!.IsVisible = false;
        }

        void Bitrate_SelectedIndexChanged(object? sender, EventArgs e)
        {
            Console.WriteLine("Bitrate_SelectedIndexChanged");
            Main.HypotheticalBitrate = bitrate.SelectedIndex switch { 0 => 3, 1 => 5, 2 => 7, 3 => 10, 4 => 20, 5 => 50, _ => 10 };
        }

        void PreventSleep_Toggled(object? sender, ToggledEventArgs e)
        {
            MainThread.BeginInvokeOnMainThread(() => preventSleepCell.Text = $"Prevent sleep: {(preventSleep.IsToggled ? "on" : "off")}");
        }

        void DisconnectIfNobodyConnectsAfter_SelectedIndexChanged(object? sender, EventArgs e)
        {
            MainThread.BeginInvokeOnMainThread(() => disconnectIfNobodyConnectsAfter.IsEnabled = disconnectIfNobodyConnectsAfter.SelectedIndex != 6);
        }

        void DisconnectWhenAllViewersLeftAfter_SelectedIndexChanged(object? sender, EventArgs e)
        {
            MainThread.BeginInvokeOnMainThread(() => disconnectWhenAllViewersLeftAfter.IsEnabled = disconnectWhenAllViewersLeftAfter.SelectedIndex != 6);
        }

        void ManageGateway_Clicked(object? sender, EventArgs args)
        {
            MainThread.BeginInvokeOnMainThread(async () => await Shell.Current.GoToAsync(nameof(ManageGateway)));
        }

        void ExtensionTags_Clicked(object? sender, EventArgs args)
        {
        }

        void MDMConfig_Clicked(object? sender, EventArgs args)
        {
            MainThread.BeginInvokeOnMainThread(async () => await Shell.Current.GoToAsync(nameof(MDMConfig)));
        }

        void Logging_Clicked(object? sender, EventArgs args)
        {
            MainThread.BeginInvokeOnMainThread(async () => await Shell.Current.GoToAsync(nameof(Logging)));
        }
    }
}
