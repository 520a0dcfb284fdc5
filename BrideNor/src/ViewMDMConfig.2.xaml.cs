namespace BrideNor
{
	[global::Microsoft.Maui.Controls.Internals.Preserve(AllMembers = true)]
	[global::Microsoft.Maui.Controls.Xaml.XamlCompilation(global::Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile)]
	[global::Microsoft.Maui.Controls.Xaml.XamlFilePath("ViewMDMConfig.xaml")]
	public partial class ViewMDMConfig : global::Microsoft.Maui.Controls.ContentPage
	{
		public global::BrideNor.MDMFieldsCollection Items { set => MDMConfigListView.ItemsSource = mapCellData(value); }
		public ViewMDMConfig()
		{
			InitializeComponent();
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			RenderItems();
		}

		private void RenderItems()
		{
			// Check MDM configuration
			if (BrideNor.Host.Get.MDMConfig)
			{
				Items = BrideNor.Host.Get.SystemConfig.MDMFieldsCollection;
			}
			else
			{
				 MDMConfigListView.IsVisible = false;
				MDMErrorElement.IsVisible = true;
				if (BrideNor.Host.Get.MDMError == (int)ETranslationResult.ERROR_SYSTEM_WAS_MANIPULATED)
				{
                    MDMErrorText.Text = AppResources.MDMError4;
				}
				else
				{
					MDMErrorText.Text = AppResources.MDMError;
				}
			}
		}
	}
}
