using ModernHttpClient;
using ProxyPortCom;
using ProxyPortHostInterfaces;
using ProxyPortLog;
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrideNor
{
    public sealed partial class Settings_Logging : ContentPage
    {
        List<Switch> flagSwitches;
        bool updatingSwitches;
        bool updatingLoggingType;

        List<Switch> FlagSwitches
        {
            set
            {
                flagSwitches = value;
                value.Add(BasicInfo);
                value.Add(Debug);
                value.Add(Reasoning);
                value.Add(Warning);
                value.Add(Error);
                value.Add(Info);
                value.Add(FromClientStreamInfo);
                value.Add(FromServerStreamInfo);
                value.Add(FromClient);
                value.Add(ToClient);
                value.Add(FromServer);
                value.Add(ToServer);
                value.Add(FromLocalPhysical);
                value.Add(FromLocalVirtual);
                value.Add(FromLocalUDP);
                value.Add(FromLocalProxy);
                value.Add(FromLocalURLConnection);
                value.Add(FromProxyEvent);
                value.Add(Buffering);
                value.Add(Stalling);
                value.Add(Slicing);
                value.Add(Lists);
                value.Add(Sent);
                value.Add(Received);
                value.Add(ReceivedSmoothStream);
                value.Add(ToLocalPosMax);
                if (PhSettingsContainer.IsSourceVersionCorrectComputed == false)
                {
                    return;
                }
                value.Add(ToHTTP);
            }
        }

        bool UpdatingSwitches
        {
            set
            {
                updatingSwitches = value;
                UpdatingSwitchesLabel.Text = (value) ? "1" : "0";
            }
        }
        bool UpdatingLoggingType
        {
            set
            {
                updatingLoggingType = value;
                UpdatingLoggingTypeLabel.Text = (value) ? "1" : "0";
            }
        }

        public Settings_Logging()
        {
            InitializeComponent();
            FlagSwitches = new List<Switch>();
        }

        void ShowLogsSize()
        {
            LogFileSize.Text = "Current log size: " + GetLogsSizeText();
        }

        private void Level_SelectedIndexChanged(object e, EventArgs @as)
        {
            if (!LevelUI.IsUserInteracted())
            {
                return;
            }
            LogLevel level = ((LogLevel)((Picker)Level.Children[1]).SelectedItem);
            PhSettingsContainer.SetSetting(SettingID.LogLevel, level.ToInt());
            SelectLoggingTypeByFlags(level.ToFlags());
        }

        private void Logging_type_SelectedIndexChanged(object e, EventArgs @as)
        {
            Picker typePicker = (Picker)Logging_type.Children[0];
            if (updatingLoggingType || typePicker.SelectedIndex < 0)
            {
                return;
            }
            string cat = typePicker.Items[typePicker.SelectedIndex];
            foreach (Switch sw in flagSwitches)
            {
                sw.IsToggled = (sw.ClassId == cat);
            }
            return;
        }

        private void Swt_Toggled(object e, ToggledEventArgs @as)
        {
            if (updatingSwitches)
            {
                return;
            }
            ulong loglevelvalue = 0;
            foreach (Switch sw in flagSwitches)
            {
                if (sw.IsToggled)
                {
                    ulong ThisFlagValue = PhSettingString.LogFlagsParser.SWITCH_CONTENTS_TO_FLAGS_MAPPING[sw.ClassId];
                    bool categoryPresence = LoggingCategory.HasCategory(loglevelvalue, ThisFlagValue);
                    if (!categoryPresence)
                    {
                        loglevelvalue |= ThisFlagValue;
                    }
                }
            }
            UpdatingSwitches = true;
            foreach (Picker p in Level.Children)
            {
                p.SelectedIndex = -1;
            }
            UpdatingSwitches = false;
            LogLevel logLevel = LogLevel.ByFlags(loglevelvalue);
            if (logLevel != null)
            {
                UpdatingSwitches = true;
                foreach (Picker p in Level.Children)
                {
                    p.SelectedItem = p.ItemsSource[logLevel.ToInt()];
                }
                UpdatingSwitches = false;
            }
            PhSettingsContainer.SetSetting(SettingID.LogLevel, loglevelvalue);
            return;
        }

        async void ShareLogs_Clicked(object e, EventArgs @as)
        {
            string path = App.GetLogFilePath();
            await Share.RequestAsync(new ShareFileRequest { File = new ShareFile(path) });
        }

        void ClearLogs_Clicked(object e, EventArgs @as)
        {
            App.ClearLogs();
            ShowLogsSize();
        }

        void SelectLoggingTypeByFlags(ulong e)
        {
            UpdatingSwitches = true;
            foreach (Switch sw in flagSwitches)
            {
                sw.IsToggled = LoggingCategory.HasCategory(e, PhSettingString.LogFlagsParser.SWITCH_CONTENTS_TO_FLAGS_MAPPING[sw.ClassId]);
            }
            UpdatingSwitches = false;
            Picker typePicker = (Picker)Logging_type.Children[0];
            for (int i = 0; i < typePicker.Items.Count; i += 1)
            {
                if (LoggingCategory.HasCategory(e, ((LoggingCategory)typePicker.ItemsSource[i]).GetFlags()))
                {
                    UpdatingLoggingType = true;
                    typePicker.SelectedIndex = i;
                    UpdatingLoggingType = false;
                    return;
                }
            }
        }
    }
}
