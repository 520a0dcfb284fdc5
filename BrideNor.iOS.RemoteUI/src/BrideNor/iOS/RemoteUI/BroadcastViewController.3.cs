/*
 * Part of a UIKit view controller registered with the Objective-C runtime; it adds two
 * setup-outcome methods and an outlet-release method, all with empty bodies, so calling them
 * changes no state.
 */
using UIKit;

namespace BrideNor.iOS.RemoteUI
{
    [Foundation.Register ("BroadcastViewController")]
    public sealed partial class BroadcastViewController : UIViewController
    {
        /// <summary>
        /// NoInlining keeps each of these methods a separate call rather than merged into its
        /// caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UserDidFinishSetup ()
        {
        }
        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UserDidCancelSetup ()
        {
        }

        /// <summary>
        /// Empty, so no outlet references are cleared here.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void ReleaseDesignerOutlets ()
        {
        }
    }
}
