using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace BrideNor
{
	[global::Microsoft.Maui.Controls.Xaml.XamlFilePath("Settings_Logging.xaml")]
	public partial class Settings_Logging : global::Microsoft.Maui.Controls.ContentPage
	{
		public Settings_Logging()
		{
			InitializeComponent();
		}

		void ShowLogsSize()
		{
			long size = ProxyPortLog.Log.GetTotalBytes();

			this.Dispatcher.Dispatch(delegate
			{
				logs_size.Text = Utility.SizeString(size);
			});
		}

		private void Level_SelectedIndexChanged(object sender, EventArgs e)
		{
			ProxyPortLog.Log.Debug.level = (int)level.SelectedIndex;
		}

		private void Logging_type_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (m_updating_type) return;

			if (logging_type.SelectedItem is LogType)
			{
				LogType logType = (LogType)logging_type.SelectedItem;
				ProxyPortLog.Log.Debug.flags = logType.flags;
				if (Settings.MainSettings != null) Settings.MainSettings.LogFlag = logType.flags;
				UpdatingSwitches = true;
				for (int index = 0; index < m_flagswitches.Count; ++index)
				{
					switch ((logType.flags >> index) & 1)
					{
						case 0:
							m_flagswitches[index].IsToggled = false;
							break;
						case 1:
							m_flagswitches[index].IsToggled = true;
							break;
					}
				}
				UpdatingSwitches = false;
			}
		}

		private void Swt_Toggled(object sender, ToggledEventArgs e)
		{
			if (m_updating_swt) return;

			if (sender is Switch)
			{
				Switch s = (Switch)sender;

				ulong flags = 0;
				for (int index = 0; index < m_flagswitches.Count; ++index)
				{
					Switch sw = m_flagswitches[index];
					if (sw.IsToggled) flags |= 1UL << index;
				}

				SelectLoggingTypeByFlags(flags);
				ProxyPortLog.Log.Debug.flags = flags;
				if (Settings.MainSettings != null) Settings.MainSettings.LogFlag = flags;
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed. Consider applying the 'await' operator to the result of the call.
				Task.Run(ShowLogsSize);
#pragma warning restore CS4014

			}
		}

		private void ShareLogs_Clicked(object sender, EventArgs args)
		{
			try
			{
				if (BrideNor.Host.Get != null) _ = BrideNor.Host.Get.Share_dialog();
			}
			catch (ThreadAbortException) { }
			catch (Exception e)
			{
				ProxyPortLog.Log.ErrorFormat("{0},{1}", GetType().FullName, e.Message);
			}
		}

		private void ClearLogs_Clicked(object sender, EventArgs args)
		{
			//clear
			ProxyPortLog.Log.Clear(() =>
			{
				this.Dispatcher.Dispatch(delegate
				{
					logs_size.Text = Utility.SizeString(ProxyPortLog.Log.GetTotalBytes());
				});
			});
		}

		void SelectLoggingTypeByFlags(ulong flags)
		{
			for(int index = 0; index < (int)logging_type.Items.Count; ++index)
			{
				if(logging_type.Items[index] is LogType)
				{
					LogType logType = (LogType)logging_type.Items[index];
					if (flags == logType.flags) logging_type.SelectedIndex = (int)index;
				}
			}
		}

		private List<Microsoft.Maui.Controls.Switch> FlagSwitches { set => m_flagswitches = value; }

		bool UpdatingSwitches { set => m_updating_swt = value; }

		bool UpdatingLoggingType { set => m_updating_type = value; }
	}
}
