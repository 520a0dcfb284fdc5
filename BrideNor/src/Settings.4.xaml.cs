using ProxyPortCom;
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
        }

        private void Bitrate_SelectedIndexChanged(object sender, EventArgs e)
        {
            App.Config.SelectedPhBitrate = Bitrate.SelectedIndex;
            App.Ph.SetBitrate(App.Config.PhBitrates[App.Config.SelectedPhBitrate],true);
        }

        
        private async void DisconnectAfter_OnChanged(object sender, ToggledEventArgs e)
        {
            App.Config.IsLyncBox = IsLyncBox.IsToggled;
            App.Config.CollectFC200Garbage = CollectGarbage.IsToggled;
            await App.Config.SaveConfig();
            App.Ph.UpdateConfig(true);
        }

        private async void ManageGateway_Clicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("//server");
        }

        private async void Logging_Clicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("log");
        }
    }
}
