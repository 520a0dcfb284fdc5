using BrideNor.Interfaces;
using ProxyPortHostInterfaces;
using ProxyPortPlatformInfo;
using ProxyPortNetClient;
using ProxyPortLog;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Forms.PhSettings;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Net.Http;

namespace BrideNor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public sealed partial class ViewMDMConfig : ContentPage
    {
        MDMFieldsCollection items;

        MDMFieldsCollection Items
        {
            set
            {
                items = value;
                ItemsListView.ItemsSource = value;
            }
        }

        public ViewMDMConfig()
        {
            InitializeComponent();
        }

        protected sealed override void OnAppearing()
        {
            this.Items = new MDMFieldsCollection();
            if (App.Mdmc.HasFields == false)
            {
                // if there are no items to be shown
                return;
            }
            RenderItems();
        }

        void RenderItems()
        {
            foreach (MDMField mdmf in App.Mdmc.Fields)
            {
                items.Add(new MDMField(mdmf.Name, mdmf.Value));
            }
            return;
        }
    }
}
