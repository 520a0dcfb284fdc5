using Proxy.Mono.Utility;
using DBG = Proxy.Mono.Utility.PrxLog.DBG;

#if MAUI_BP13
using Windows.UI.ApplicationSettings;
#else
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
#endif

using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace BrideNor
{
    public partial class Settings_Logging : ContentPage
    {
        const string LogTypeNone = "None";
        const string LogTypeManual = "Manual";

        Dictionary <string, ulong> LoggingTypes = new Dictionary <string, ulong> {
            {LogTypeNone, 0 },
            {"Most Helpful", 2359808 },
            {"Reverse Connection", 3638784 },
            {"Networking", 69252864 },
            {"Networking With Data", 203489024 },
            {"All", 204996352 },
            {LogTypeManual, 0 }
            };

        List <Microsoft.Maui.Controls.Switch> FlagSwitches { get; set; }
        bool UpdatingSwitches { get; set; }

        bool UpdatingLoggingType { get; set; }

        Host.MobileSettings HostSettings { get { return (Host.MobileSettings)((Microsoft.Maui.Controls.Application.Current as BrideNor.App).HostSettings); } }

        public Interfaces.IPlatformServices PlatformServices { get { return (Microsoft.Maui.Controls.Application.Current as BrideNor.App).PlatformServices; } }

        public Settings_Logging ()
        {
            InitializeComponent ();

            FlagSwitches = new List <Microsoft.Maui.Controls.Switch> ();
            foreach (var flag in DBG.DebugFlagsMap.Keys)
                {
                var layout = new Microsoft.Maui.Controls.Grid { Padding = new Microsoft.Maui.Thickness (10), ColumnSpacing = 10};
                layout.ColumnDefinitions.Add( new Microsoft.Maui.Controls.ColumnDefinition {Width = new Microsoft.Maui.GridLength (2, Microsoft.Maui.GridUnitType.Star) });
                layout.ColumnDefinitions.Add( new Microsoft.Maui.Controls.ColumnDefinition {Width = Microsoft.Maui.GridLength.Star });
                layout.ColumnDefinitions.Add( new Microsoft.Maui.Controls.ColumnDefinition {Width = Microsoft.Maui.GridLength.Auto });

                var description = new Microsoft.Maui.Controls.Label { Text = DBG.DebugFlagsMap [flag], VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center, HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Start };
                var swt = new Microsoft.Maui.Controls.Switch { 
                    ClassId = flag.ToString(), 
                    IsToggled = (HostSettings.DebugFlags & flag) != 0,
                    VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center, HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.End
                    };
                swt.Toggled += Swt_Toggled;

                layout.Add (description, 0, 0);
                layout.Add (swt, 2, 0);

                table.Add (new Microsoft.Maui.Controls.ViewCell { View = layout });
                FlagSwitches.Add (swt);
                }

            level.SelectedItem = DBG.LogLevelToString (HostSettings.LogLevel);
            level.SelectedIndexChanged += Level_SelectedIndexChanged;

            // fill in predefined logging types
            foreach (var ltype in LoggingTypes.Keys)
                logging_type.Items.Add (ltype);

            SelectLoggingTypeByFlags (HostSettings.DebugFlags);
            logging_type.SelectedIndexChanged += Logging_type_SelectedIndexChanged;

            ShowLogsSize ();
            }

        void ShowLogsSize ()
            {
            var size = PlatformServices.CalculateLogFilesSize ();
            if (size > 1024 * 1024)
                logs_size.Text = $"Current Logs size: {size / (1024 * 1024)} MB";
            else if (size > 1024)
                logs_size.Text = $"Current Logs size: {size / (1024)} KB";
            else
                logs_size.Text = $"Current Logs size: {size} bytes";
            }

        void Level_SelectedIndexChanged (object sender, EventArgs e)
            {
            HostSettings.LogLevel = DBG.StringToLogLevel ((string)level.SelectedItem);
            HostSettings.SaveLoggingSettings ();
            }

        void Logging_type_SelectedIndexChanged (object sender, EventArgs e)
            {
            if (UpdatingLoggingType)
                return;

            var ltype = (string)logging_type.SelectedItem;
            if (ltype == LogTypeManual)
                return;

            ulong flags = 0;
            foreach (var f in LoggingTypes.Keys)
                {
                if (f == ltype)
                    {
                    flags = LoggingTypes [f];
                    break;
                    }
                }

            UpdatingSwitches = true;

            foreach (var swt in FlagSwitches)
                {
                ulong flag = ulong.Parse (swt.ClassId);
                swt.IsToggled = (flag & flags) != 0;
                }
            UpdatingSwitches = false;

            HostSettings.DebugFlags = flags;
            HostSettings.SaveLoggingSettings ();
            }

        void Swt_Toggled (object sender, Microsoft.Maui.Controls.ToggledEventArgs e)
            {
            if (UpdatingSwitches)
                return;

            var swt = sender as Microsoft.Maui.Controls.Switch;

            if (!String.IsNullOrEmpty (swt.ClassId))
                {
                ulong flag = ulong.Parse (swt.ClassId);
                if (swt.IsToggled)
                    HostSettings.DebugFlags |= flag;
                else
                    HostSettings.DebugFlags &= ~flag;
                }

            HostSettings.SaveLoggingSettings ();

            // select appropriate logging type
            SelectLoggingTypeByFlags (HostSettings.DebugFlags);
            }

        async void ShareLogs_Clicked (object sender, EventArgs args)
            {
            var logfile = PlatformServices.PrepareLogFilesForSharingAsArchive ();
            if (String.IsNullOrEmpty (logfile))
                {
                await DisplayAlert("Empty log directory", "There is no log files to share yet. Please, choose \"Level\" and \"Type\", and try to reproduce your problem again.", "OK");
                return;
                }

            if (DeviceInfo.Platform == DevicePlatform.iOS && DeviceInfo.Idiom == DeviceIdiom.Tablet)
                    {
                    // Workaround for buggy Xamarin: https://forums.xamarin.com/discussion/110905/sharing-on-ipad-crashes-on-ios-12-0
                    // This magic code seems to be related to positioning of UIActivityViewController.
                    // https://learn.microsoft.com/en-us/dotnet/maui/platform-integration/communication/share?tabs=android
                    var shareRequest = new ShareFileRequest
                                            {
                                            Title = "Sharing Log Files Archive",
                                            File = new ShareFile (logfile),
                                            PresentationSourceBounds = new Rect (0, 20, 0, 0)
                                            };
                    await Share.RequestAsync (shareRequest);
                    }
                else
                    {
                    // can share both in phones and iPad with Android but not in iPad with iOS -> crash
                    var shareRequest = new ShareFileRequest
                                            {
                                            Title = "Sharing Log Files Archive",
                                            File = new ShareFile (logfile)
                                            };
                    await Share.RequestAsync (shareRequest);
                    }

            ShowLogsSize ();
            }

        async void ClearLogs_Clicked (object sender, EventArgs args)
            {
            if (await DisplayAlert ("Clear Logs", "Do you want to delete previous log files? Notice, current log file will not be deleted.", "Yes", "No"))
                {
                PlatformServices.DeleteLogFiles ();
                ShowLogsSize ();
                }
            }

        void SelectLoggingTypeByFlags (ulong flags)
            {
            if (flags == 0)
                logging_type.SelectedItem = LogTypeNone;
            else
                {
                foreach (var f in LoggingTypes.Keys)
                    {
                    if (LoggingTypes [f] == flags)
                        {
                        UpdatingLoggingType = true;
                        logging_type.SelectedItem = f;
                        UpdatingLoggingType = false;
                        return;
                        }
                    }

                // Switch to MANUAL
                logging_type.SelectedItem = LogTypeManual;
                }
            }
        }
}
