// Stand-in for ReplayKit: the broadcast upload extension's handlers, the setup UI's answer to its
// extension context, and the system broadcast picker. The picker's button stands for the system
// sheet where the user taps Start Broadcast: it starts the broadcast extension through
// IOSStandIn.IOSSystem.BroadcastExtensionLauncher. FinishRequested is ReplayKit's side of
// FinishBroadcastWithError: whoever runs the extension (its launcher) ends the broadcast there.
using System;
using CoreGraphics;
using CoreMedia;
using Foundation;
using IOSStandIn;
using UIKit;

namespace ReplayKit
{
    public enum RPSampleBufferType : long { Video = 1, AudioApp = 2, AudioMic = 3 }

    public class RPBroadcastConfiguration : NSObject
    {
    }

    public static class NSExtensionContext_RPBroadcastExtension
    {
        public static void CompleteRequest(this NSExtensionContext This, NSUrl broadcastURL, RPBroadcastConfiguration broadcastConfiguration, NSDictionary setupInfo) =>
            This.Answer(null, broadcastConfiguration, setupInfo);
    }

    public class RPBroadcastSampleHandler : NSObject
    {
        public event Action<NSError> FinishRequested;

        public virtual void BroadcastStarted(NSDictionary<NSString, NSObject> setupInfo) { }
        public virtual void BroadcastPaused() { }
        public virtual void BroadcastResumed() { }
        public virtual void BroadcastFinished() { }
        public virtual void ProcessSampleBuffer(CMSampleBuffer sampleBuffer, RPSampleBufferType sampleBufferType) { }
        public virtual void FinishBroadcastWithError(NSError error) => FinishRequested?.Invoke(error);
    }

    public class RPBroadcastMP4ClipHandler : NSObject
    {
        public virtual void ProcessMP4Clip(NSUrl mp4ClipUrl, NSDictionary<NSString, NSObject> setupInfo, bool finished) { }
    }

    public class RPSystemBroadcastPickerView : UIView
    {
        public RPSystemBroadcastPickerView(CGRect frame) : base(frame)
        {
            var button = new UIButton { Frame = new CGRect(0, 0, frame.Width, frame.Height) };
            button.Actions = events =>
            {
                if (events.HasFlag(UIControlEvent.TouchUpInside))
                    IOSSystem.BroadcastExtensionLauncher?.Invoke(PreferredExtension);
            };
            AddSubview(button);
        }

        public RPSystemBroadcastPickerView() : this(new CGRect(0, 0, 44, 44)) { }

        public string PreferredExtension { get; set; }
        public bool ShowsMicrophoneButton { get; set; } = true;
        public bool AutosizesToFitContent { get; set; }
    }
}
