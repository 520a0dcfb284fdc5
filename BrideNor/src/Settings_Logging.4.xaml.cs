using System;
using Xamarin.Forms;
using ProxyPortCom;

namespace BrideNor
{
    public sealed partial class Settings_Logging : ContentPage
    {
        public Settings_Logging()
        {
            InitializeComponent();
        }

        async void Level_SelectedIndexChanged(object sender, EventArgs e)
        {
            App.Config.LogLevel = (LogLevel)Level.SelectedItem;
            await App.Config.SaveConfig();
            App.Ph.UpdateConfig(true);
        }

        private async void Swt_Toggled(object sender, ToggledEventArgs e)
        {
            App.Config.LogToScreen = Swt.IsToggled;
            await App.Config.SaveConfig();
            App.Ph.UpdateConfig(true);
        }
    }
}
