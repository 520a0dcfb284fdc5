using Foundation;
using System.CodeDom.Compiler;

namespace BrideNor.iOS.RemoteUI
{
	partial class BroadcastViewController
	{
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
