using Foundation;
using ReplayKit;
using BrideNor.iOS.Common;
using CoreMedia;
using AVFoundation;
using CoreGraphics;
using BrideNor.Interfaces;
using ProxyPort.Log;

namespace BrideNor.iOS.Remote
{
	[Register("MovieClipHandler")]
	public sealed class MovieClipHandler: RPBroadcastMP4ClipHandler
	{
		public sealed override void ProcessMP4Clip(NSUrl mp4ClipURL, NSDictionary<NSString, NSObject> setupInfo, bool finished)
		{
			// definitely not safe, just for test purposes
			System.Diagnostics.Debug.WriteLine("sending clip");
			var myData = mp4ClipURL.ToString();
			var mydict = NSDictionary.FromObjectAndKey(new NSString(myData), new NSString("Filename"));
			var filename = "Records/testi.mp4";
			var u = "https://upload.example/ajaxProxyExec?action=UploadFile&destPath=" + filename;
			var url = new NSUrl(u);
			NSMutableUrlRequest r = new NSMutableUrlRequest(url) { HttpMethod = "POST" };
			var fileToUpload = NSUrl.FromString(mp4ClipURL.AbsoluteString);
				
			var s = NSUrlSession.SharedSession;
			var u2 = s.CreateUploadTask(r, fileToUpload, c);
			u2.Resume();

		}

		void c(NSData data, NSUrlResponse response, NSError error)
		{

		}

	}
}
