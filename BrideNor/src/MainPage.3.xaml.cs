using BrideNor.Interfaces;
using Proxy.Mono.Log;
using Proxy.Mono.Net;
using Proxy.Mono.Msg;
using System;
using System.Linq;
using Xamarin.Forms;
using Proxy.Mono.Host;
using System.Threading;
using Proxy.Mono.Host.PhSettings;
using System.Net.Security;

namespace BrideNor
{
	public partial class MainPage : ContentPage
	{
        bool startingDone;
        bool waiting;
        string lastError;
        bool viewSizeSet;
        CancellationTokenSource onAppearingCts;
        GatewayConfig activeGatewayCfg;

        class CertificateValidationInfo
        {
            public CertificateValidationInfo(string dest, SslPolicyErrors sslPolicyErrors)
            {
                this.Destination = dest;
                this.PolicyErrors = sslPolicyErrors;
                this.Accept = true;
            }

            public string Destination { get; private set; }

            public SslPolicyErrors PolicyErrors { get; private set; }

            // Used to decide, if callback should continue validation.
            public bool Accept { set; get; }
        }

        CertificateValidationInfo LastCertificateValidationInfo
        {
            set
            {
                if (value == null)
                    imgLastCertValidStatus.Source = this.DrawableToImageSource("off.png");
                else if (value.PolicyErrors == SslPolicyErrors.None)
                    imgLastCertValidStatus.Source = this.DrawableToImageSource("valid.png");
                else
                    imgLastCertValidStatus.Source = this.DrawableToImageSource("invalid.png");
            }
        }

		public MainPage ()
		{
			InitializeComponent ();

            PortConfigCache.CommonInstance().ReportCertErrorCB = this.ReportCertErrorCB;

            this.DontUpdateStatusText = true;
            this.LastCertificateValidationInfo = null;

            startingDone = false;
            waiting = false;
            viewSizeSet = false;
		}

        #region Events

        protected override void OnAppearing()
        {
            base.OnAppearing();
#if DEBUG
            App.UNEXPECTED_EXCEPTION_CallLogCallback("MainPage::OnAppearing, trace: " + Environment.StackTrace, false);
#endif

            try
            {
                this.SharingProviderName.Text = PhPackage.SharingProviderNames[0];

                this.ShowActiveGatewayOrLoadGatewaySettingsFromUrlFirst();

                DonorInfo.LoadFromStream(new System.IO.MemoryStream(PhUtils.LoadBrandingData(PhUtils.BrandingDataKind.DONOR_LIST)));
                DonorInfo.LoadPubKeysFromStream(new System.IO.MemoryStream(PhUtils.LoadBrandingData(PhUtils.BrandingDataKind.DONOR_PUB_KEYS)));

                PlatformServices_UrlInvocationStringReady(null, null);
            }
            catch (Exception ex)
            {
                DisplayAlert("Error in MainPage::OnAppearing:", ex.ToString(), "OK");
            }
        }

        protected override void OnDisappearing()
        {
#if DEBUG
            App.UNEXPECTED_EXCEPTION_CallLogCallback("MainPage::OnDisappearing, trace: " + Environment.StackTrace, false);
#endif
        }

        void ShowActiveGatewayOrLoadGatewaySettingsFromUrlFirst()
        {
            try
            {
                CancellationToken token = (this.onAppearingCts = new CancellationTokenSource()).Token;

                lastError = this.SharingProviderName.Text + " does not support gateway info service.";

                this.ActiveGatewayCfg = null;
                this.SetStatusText("", StatusTextPurpose.NORMAL);

                this.LoadSettingsFromUrl(token);

                // Activate connect button if Settings page is successfully loaded                              

                startingDone = true;
                btnConnect.IsEnabled = true;
            }
            catch (Exception ex)
            {
                DisplayAlert(App.Name, ex.ToString(), "OK");
            }
        }


        void PlatformServices_UrlInvocationStringReady(object sender, EventArgs e)
        {

        }

        void ShowActiveGateway()
        {
            this.DontUpdateStatusText = true;
            this.LastCertificateValidationInfo = null;

            var activeGateway = this.activeGatewayCfg;

            if (activeGateway == null)
            {
                this.SetStatusText("No active gateway detected.", StatusTextPurpose.NORMAL);
            }
            else
            {
                if (activeGateway.uriPrefix == null)
                    throw new Exception("ShowActiveGateway:  uriPrefix:  EMPTY!!!! THIS SHOULD NEVER HAPPEN!!!");

                this.SetStatusText((activeGateway.name == null ? activeGateway.uriPrefix : activeGateway.name),
                    StatusTextPurpose.ACTIVE_GATEWAY);
            }
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            try
            {
                base.OnSizeAllocated(width, height);

                if (width <= 0 || height <= 0)
#if DEBUG
                    App.UNEXPECTED_EXCEPTION_CallLogCallback("Bad parameters in MainPage::OnSizeAllocated before SetSize is called for the first time!, trace:  " + Environment.StackTrace, true);
#else
                    throw new Exception("Bad parameters in MainPage::OnSizeAllocated before SetSize is called for the first time!");
#endif

                if (!this.viewSizeSet)
                {
                    this.viewSizeSet = true;
                    this.OnOrientationChange(width, height);
                }
            }
            catch (Exception ex)
            {
                DisplayAlert("Error in MainPage::OnSizeAllocated:", ex.ToString(), "OK");
            }
        }

        void OnOrientationChange(double pageWidth, double pageHeight)
        {
            try
            {
                if (pageWidth <= 0 || pageHeight <= 0)
#if DEBUG
                    App.UNEXPECTED_EXCEPTION_CallLogCallback("Bad parameters in MainPage::OnOrientationChange!, trace: " + Environment.StackTrace, true);
#else
                    throw new Exception("Bad parameters in MainPage::OnOrientationChange!");
#endif

                double width = pageWidth, height = pageHeight;

                // Text sizes -------------------------------

                // Compute needed screen width:

                double neededScreenWidth = Math.Max(this.SharingProviderNameHeader.PreferredWidth,
                    Math.Max(this.SharingProviderName.PreferredWidth,
                    Math.Max(this.StatusText.PreferredWidth,
                    Math.Max(this.LastCertificateValidationStatusHeader.PreferredWidth,
                    Math.Max(this.btnConnect.PreferredWidth, this.btnStartSharing.PreferredWidth)))));

                if (width < neededScreenWidth)
                {
                    // Status text area at left touches device border
                    double vMargin = 80, hMargin = 20;

                    width -= vMargin;
                    height -= hMargin;

                    if (width < neededScreenWidth)
                    {
                        //  *************** Set everything smaller ***************
                        double magicProviderNameSizeCoeff = 0.76;

                        while (width < neededScreenWidth)
                        {
                            this.SharingProviderName.FontSize *= magicProviderNameSizeCoeff;

                            // The button on the right side eithr sticks out from the right device border or fits into the screen and probably grows.
                            neededScreenWidth = Math.Max(this.SharingProviderNameHeader.PreferredWidth,
                                Math.Max(this.SharingProviderName.PreferredWidth,
                                Math.Max(this.StatusText.PreferredWidth,
                                Math.Max(this.LastCertificateValidationStatusHeader.PreferredWidth,
                                Math.Max(this.btnConnect.PreferredWidth, this.btnStartSharing.PreferredWidth)))));
                        }// end while
                    }// end set smaller

                    Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), () =>
                    {
                        System.Diagnostics.Debug.WriteLine("++++++ Timer #1 triggered/p1");

                        var widths = new Func<String>(() =>
                        {
                            System.Diagnostics.Debug.WriteLine("++++++ Timer #1 triggered/p2");

                            return "" + SharingProviderNameHeader.PreferredWidth + " " +
                                SharingProviderName.PreferredWidth + " " +
                                StatusText.PreferredWidth + " " +
                                LastCertificateValidationStatusHeader.PreferredWidth + " " +
                                btnConnect.PreferredWidth + " " +
                                btnStartSharing.PreferredWidth;
                        })();

                        System.Diagnostics.Debug.WriteLine("++++++ Timer #1 triggered/p3");
                        this.DisplayAlert("Info: ", widths, "OK");

                        System.Diagnostics.Debug.WriteLine("++++++ Timer #1 triggered/p4");

                        // Stop timer 
                        return false;
                    });

                    Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), () =>
                    {
                        System.Diagnostics.Debug.WriteLine("++++++ Timer #2 triggered/p1");

                        var widths = new Func<String>(() =>
                        {
                            System.Diagnostics.Debug.WriteLine("++++++ Timer #2 triggered/p2");

                            return "" + SharingProviderNameHeader.PreferredWidth + " " +
                                SharingProviderName.PreferredWidth + " " +
                                StatusText.PreferredWidth + " " +
                                LastCertificateValidationStatusHeader.PreferredWidth + " " +
                                btnConnect.PreferredWidth + " " +
                                btnStartSharing.PreferredWidth;
                        })();

                        this.DisplayAlert("Info: ", widths, "OK");

                        System.Diagnostics.Debug.WriteLine("++++++ Timer #2 triggered/p4");

                        // Stop timer 
                        return false;
                    });
                }
            }
            catch (Exception ex)
            {
                DisplayAlert("Error in MainPage::OnOrientationChange:", ex.ToString(), "OK");
            }
        }

        void StartSharing_Clicked(object sender, EventArgs args)
        {
            try
            {
                Proxy.Mono.Util.__Util.UseALongerDelayNextTime();

                string portString = this.txtListenerPort.Text;

                if (this.SharingStarted)
                {
                    this.SharingManager.StopSharing();
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(portString))
                    {
                        PortConfigCache.CommonInstance().SharingListenerPort = int.Parse(portString);
                        PortConfigCache.CommonInstance().SharingListenerProto =
                            this.cbHttpsListener.IsToggled ? PortConfigCache.CommProtocol.PROTO_HTTPS : PortConfigCache.CommProtocol.PROTO_HTTP;
                        PortConfigCache.CommonInstance().SharingListenerCertPassword = this.txtHttpsPassword.Text;
                    }

                    this.SharingManager.StartSharing(this.SharingProviderName.Text, this.cbUseSessionToken.IsToggled, this.cbUseNonce.IsToggled);
                }
            }
            catch (Exception ex)
            {
                DisplayAlert(App.Name, ex.ToString(), "OK");
            }
        }

        void OnCurrentSharingStateSummary(object sender, SharingStateSummaryEventArgs e)
        {
            try
            {
                this.SharingStarted = e.Progressing.SharingProgressing != SharingDestinationsProgressing.ProgressKind.NOT_ACTIVE;
            }
            catch (Exception ex)
            {
                DisplayAlert("Error in ActionBegins primary loop:", ex.ToString(), "OK");
            }
        }

        void BeforeSharingStarted()
        {
            try
            {
                Proxy.Mono.Sharing.SharingMethodCfg.DisconnectGatewaySeconds = 
                    (int)Math.Round(Proxy.Mono.Util.__Util.NextDelayAutoResettingMilliseconds / 1000.0);

                if (SharingManager.LoggingIsActive())
                {
                    PhLog.MainLogMessage("MainPage.StartSharing_Clicked", "info", "Starting ConcurrentTransferManager!");

                    var successInit = ConcurrentTransferManager.Initialize(PhFileSystem.ProviderSharedLogName(SharingManager.ProviderInUse.Value));

                    PhLog.MainLogMessage("MainPage.StartSharing_Clicked", "info", "ConcurrentTransferManager::Initialize returned " + successInit + "!");

                    var successStart = ConcurrentTransferManager.Start();

                    PhLog.MainLogMessage("MainPage.StartSharing_Clicked", "info", "ConcurrentTransferManager::Start returned " + successStart + "!");
                }

                this.SharingManager.BeforeSharingStarted();
            }
            catch (Exception ex)
            {
                DisplayAlert("Error starting sharing:", ex.ToString(), "OK");
            }
        }

        void AfterSharingStopped()
        {
            try
            {
                this.SharingManager.AfterSharingStopped();
            }
            catch (Exception ex)
            {
                DisplayAlert("Error stopping sharing:", ex.ToString(), "OK");
            }
        }

        void BeforeLoadSettingsFromUrl()
        {
            this.StartSharingAfterUrlInvoke = false;
        }

        void AfterLoadSettingsFromUrl()
        {
            this.StartSharingAfterUrlInvoke = false;
            this.ShowActiveGateway();
        }

        // Settings_Clicked can be called during program startup!
        void Settings_Clicked(object sender, EventArgs args)
        {
            try
            {
                this.Navigation.PushAsync(this.SettingsPage);
            }
            catch (Exception ex)
            {
                DisplayAlert("Error loading Settings page:", ex.ToString(), "OK");
            }
        }

        #endregion Events

        void SetStatusText(string text, StatusTextPurpose purpose)
        {
#if DEBUG
            App.UNEXPECTED_EXCEPTION_CallLogCallback("MainPage::SetStatusText, Text: " + text + " trace: " + Environment.StackTrace, false);
#endif
            this.StatusText.Text = "";

            if (purpose == StatusTextPurpose.NONE)
            {
                return;
            }
            else if (purpose == StatusTextPurpose.ACTIVE_GATEWAY)
            {
                this.StatusText.Text = text;
                this.StatusText.TextColor = Color.Black;
            }
            else if (purpose == StatusTextPurpose.DESTINATION_ERROR)
            {
                this.StatusText.Text = text;
                this.StatusText.TextColor = Color.DarkOrange;
            }
            else if (purpose == StatusTextPurpose.SERIOUS_IMPROPER_BEHAVIOR)
            {
                this.StatusText.Text = text;
                this.StatusText.TextColor = Color.DarkRed;
            }
            else if (purpose == StatusTextPurpose.ERROR)
            {
                this.StatusText.Text = text;
                this.StatusText.TextColor = Color.Red;
            }
            else if (purpose == StatusTextPurpose.PROGRESS)
            {
                this.StatusText.Text = text;
                this.StatusText.TextColor = Color.Gray;
            }
            else
            {
                this.StatusText.Text = text;
                this.StatusText.TextColor = Color.Black;
            }
        }

        bool SharingStarted
        {
            get
            {
                return this.btnStartSharing.Text == "STOP SHARING";
            }
            set
            {
                if (value)
                    this.btnStartSharing.Text = "STOP SHARING";
                else
                    this.btnStartSharing.Text = "START SHARING";
            }
        }

        bool StartSharingAfterUrlInvoke
        {
            set
            {
                if (value)
                    this.btnConnect.Text = "LOAD & START";
                else
                    this.btnConnect.Text = "CONNECT";
            }
        }

        bool DontUpdateStatusText
        {
            set
            {
                // After loading & then auto starting sharing from the same invocation url:
                PortConfigCache.CommonInstance().DontUpdateStatusText = value;
            }
        }

        GatewayConfig ActiveGatewayCfg
        {
            set
            {
                this.activeGatewayCfg = value;

                if (value == null)
                {
                    ShardListenerConfig.Common.Protocol = ShardListenerConfig.NO_CURRENT_PROTO;
                    this.LastCertificateValidationInfo = null;
                }
                else if (value.uriPrefix.ToLower().StartsWith(PhUtils.UriPrefixHttpProtocol))
                {
                    ShardListenerConfig.Common.Protocol = ShardListenerCfg.PROTO_HTTP;
                    this.LastCertificateValidationInfo = null;
                }
                else if (value.uriPrefix.ToLower().StartsWith(PhUtils.UriPrefixHttpsProtocol))
                {
                    ShardListenerConfig.Common.Protocol = ShardListenerCfg.PROTO_HTTPS;
                    ShardListenerConfig.Common.GatewayCertificate = PhUtils.BytesFromBase64String(value.caCertificateBase64);
                }
                else throw new Exception("GetUriProtocol:  Unknown URI type \"" + value.uriPrefix + "\"");
            }
        }
    }
}
