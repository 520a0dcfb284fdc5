using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using UIKit;
using ReplayKit;
using Proxy.Mono.Utility.PrxLog;

namespace BrideNor.iOS
{
    public sealed class StartSharingButtonRenderer : ButtonRenderer
    {
        private static RPSystemBroadcastPickerView _broadcastPickerView;

        private static RPSystemBroadcastPickerView BroadcastPickerView
        {
            set => _broadcastPickerView = value;
        }

        protected sealed override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            if (Control != null)
            {
                // Apple recommends that apps use the Broadcasting extension's UI to provide the standard broadcast experience to users.
                // An app view controller can call the presentBroadcastPicker(_:) method from any event handler to present the broadcast picker modally.
                Log.Debug($"Note: StartSharing button found at {DateTime.Now}");
                if (_broadcastPickerView == null)
                    BroadcastPickerView = new RPSystemBroadcastPickerView(Control.Frame);
                var size = _broadcastPickerView.SizeThatFits(new CoreGraphics.CGSize(300, 300));
                _broadcastPickerView.ShowsMicrophoneButton = false;
                _broadcastPickerView.AutosizesToFitContent = false;
                _broadcastPickerView.Frame = Control.Frame;
                _broadcastPickerView.Layer.CornerRadius = 5;
                _broadcastPickerView.Layer.BackgroundColor = UIColor.Blue.CGColor;

                Control.AddSubview(_broadcastPickerView);
#if DEBUG
                UIAlertView alert = new UIAlertView("" + Control.GetType().ToString(), "", null, "OK");
                alert.Show();
#endif
                Log.Debug($"Note: StartSharing button found at {DateTime.Now}");
            }
        }

        public static void InvokeBroadcastPicker()
        {
            DebugLogger.Log.Debug($"Note: InvokeBroadcastPicker called at {DateTime.Now}");
            if (_broadcastPickerView == null)
                DebugLogger.Log.Debug($"Note: InvokeBroadcastPicker ignored at {DateTime.Now}");
            else
            {
                // broadcastPickerView is the button that is tapped, and the system picker appears over that button
                foreach (UIView view in _broadcastPickerView.Subviews)
                {
                    if (view is UIButton)
                    {
                        (view as UIButton).SendActionForControlEvents(UIControlEvent.TouchUpInside);
                        break;
                    }
                }
            }
        }
        private InstanceLogger Log { get; } = new InstanceLogger();
    }
}
