using Foundation;
using UIKit;

namespace BrideNor.iOS.RemoteUI
{
    [Register("BroadcastViewController")]
    public partial class BroadcastViewController : UIViewController
    {
        public void UserDidFinishSetup()
        {
            // Called when the user finishes the setup.
            DismissViewController(true, null);
        }

        public void UserDidCancelSetup()
        {
            // Called when the user cancels the setup.
            DismissViewController(true, null);
        }

        private void ReleaseDesignerOutlets()
        {
        }
    }
}
