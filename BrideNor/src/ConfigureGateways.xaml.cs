namespace BrideNor
{
    public partial class ConfigureGateways : ContentPage
    {
        public ConfigureGateways()
        {
            InitializeComponent();
            Items = new GatewayConfigs();
            GatewaysListView.ItemsSource = Items;
        }

        protected override void OnAppearing()
        {
            Items.Refresh(Proxy.Mono.Host.PhSettings.Settings.Instance.GatewayConfigs);
            base.OnAppearing();
        }

        public GatewayConfigs Items { get; set; }
    }
}
