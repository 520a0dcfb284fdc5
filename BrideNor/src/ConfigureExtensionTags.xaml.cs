namespace BrideNor
{
    public partial class ConfigureExtensionTags : ContentPage
    {
        public ConfigureExtensionTags()
        {
            InitializeComponent();
            Items = new MDMFieldsCollection();
            TagsListView.ItemsSource = Items;
        }

        protected override void OnAppearing()
        {
            Items.Refresh(Proxy.Mono.Host.PhSettings.Settings.Instance.ExtensionTagsAsDictionary);
            base.OnAppearing();
        }

        /// <summary>Name/value rows, one per extension tag.</summary>
        public MDMFieldsCollection Items { get; set; }
    }
}
