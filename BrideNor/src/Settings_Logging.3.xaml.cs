using Proxy.Mono.Log;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrideNor
{
	public partial class Settings_Logging : ContentPage
	{
		public Settings_Logging ()
		{
			InitializeComponent ();
		}

        void Level_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        void SwitchCell_OnChanged(object sender, ToggledEventArgs e)
        {
        }
    }
}
