using BrideNor.Interfaces;
using Proxy.Mono.Host;
using Proxy.Mono.Log;
using Proxy.Mono.Net;
using Proxy.Mono.Util;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrideNor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Settings : ContentPage
    {
        public Settings ()
        {
			InitializeComponent();

            // Copy the values into the UI controls.
            this.cellAppVersion.Text = Defs.AppVersion;
            this.txtListenerPort.Text = "" + PortConfigCache.CommonInstance().SharingListenerPort;
            this.entryPathToCaP12File.Text = (PortConfigCache.CommonInstance().SharingListenerProto == PortConfigCache.CommProtocol.PROTO_HTTP) ? "" :
                PortConfigCache.CommonInstance().SharingListenerCert.PathToPkcs12File;

            this.entryHttpsPassword.Text = PortConfigCache.CommonInstance().SharingListenerCert.PassphrasePkcs12;
        }

        void DisconnectAfter_OnChanged (object sender, ToggledEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("-+-+-+- DisconnectAfter_OnChanged, e.Value = " + e.Value);

            Proxy.Mono.Sharing.SharingMethodCfg.UseAutoResettingDisconnectGatewaySeconds = e.Value;
        }

        async void ManageGateway_Clicked(object sender, EventArgs args)
        {
            try
            {
                await this.Navigation.PushModalAsync(new App.GatewayManagerModalPage());
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error loading Manage Gateway modal page:", ex.ToString(), "OK");
            }
        }

        async void VideoCompression_Clicked(object sender, EventArgs args)
        {
            try
            {
                await this.Navigation.PushModalAsync(new App.VideoCompressionConfigurationModalPage());
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error loading Video Compression Configuraton modal page:", ex.ToString(), "OK");
            }
        }

        async void Logging_Clicked(object sender, EventArgs args)
        {
            try
            {
                await this.Navigation.PushAsync(Defs.LogSettingsPage);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error loading Logging Configuraton page:", ex.ToString(), "OK");
            }
        }
    }
}
