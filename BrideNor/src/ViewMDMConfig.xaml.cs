/*
 * Shows the last stored device-management configuration from the app's host settings as
 * label/value rows in a list. Each time the page appears, it rebuilds a dictionary from that
 * configuration, showing empty URLs as "{empty}", and refreshes the bound collection with it. A
 * recorded processing error reveals an error panel.
 */
using BrideNor.Host;
using System.Collections.Generic;

namespace BrideNor;

public partial class ViewMDMConfig : ContentPage
{
	public ViewMDMConfig()
	{
		InitializeComponent();
		Items = new MDMFieldsCollection();
		// RenderItems refreshes this same collection, so the binding set here stays valid.
		MDMConfigListView.ItemsSource = Items;
	}

	protected override void OnAppearing()
	{
		// Rebuilt on every appearance so the rows match the stored configuration.
		RenderItems();
		base.OnAppearing();
	}

	public MDMFieldsCollection Items { get; set; }

	private void RenderItems()
	{
		var MDMConfig = HostSettings.LastMDMConfiguration;
		var dic = new Dictionary<string, string>();
		if (MDMConfig != null)
		{
			dic.Add("Configuration URL (external network)", !string.IsNullOrEmpty(MDMConfig.ExternalSettingsUrl) ? MDMConfig.ExternalSettingsUrl : "{empty}");
			dic.Add("Configuration URL (internal network)", !string.IsNullOrEmpty(MDMConfig.InternalSettingsUrl) ? MDMConfig.InternalSettingsUrl : "{empty}");
			dic.Add("Delete Gateway Configurations and Extension Tags", MDMConfig.ResetSettings ? "true" : "false");
			dic.Add("Delete Gateway Configurations", MDMConfig.ResetGateways ? "true" : "false");
			if (MDMConfig.ProcessingError != null)
			{
				MDMErrorText.Text = $"There was an error processing this configuration. If you want to try it again you need to relaunch the application. Error: {MDMConfig.ProcessingError.Message}";
				MDMErrorElement.IsVisible = true;
			}
			else
			{
				MDMErrorElement.IsVisible = false;
			}
		}
		else
        {
			// A single placeholder row shown when no configuration is stored.
			dic.Add("Configuration is empty.", "");
			MDMErrorElement.IsVisible = false;
        }
		Items.Refresh(dic);    

	}

    private MobileSettings HostSettings =>
       (Application.Current as App).HostSettings;
}
