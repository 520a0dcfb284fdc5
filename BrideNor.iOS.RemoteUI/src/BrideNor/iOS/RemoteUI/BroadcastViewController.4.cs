/*
 * Declares two public parameterless handlers on the registered broadcast view controller, and each
 * returns immediately without changing any state.
 */
using UIKit;
using ReplayKit;
using Foundation;
using CoreGraphics;

namespace BrideNor.iOS.RemoteUI
{
	[Register("BroadcastViewController")]
	public partial class BroadcastViewController : UIViewController
	{
		#region -- Processing methods --
		public void UserDidFinishSetup()
		{
		}

		public void UserDidCancelSetup()
		{
		}
		#endregion
	}
}
