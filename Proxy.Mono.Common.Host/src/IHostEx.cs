/*
 * Callbacks for viewers entering or leaving a joint on a gateway, a control-id notice and client
 * disconnection.
 */
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Common.Host
{
	public interface IHostEx
	{
		void ViewerEnteredJoint(WireProtocolViewerEnteredJointArgs Viewer, string Gateway);
		void ViewerLeftJoint(WireProtocolViewerEnteredJointArgs Viewer, string Gateway);
		
		void FyiMedControlId(WireProtocolFyiControlIdEventArgs e);
		void ClientApplicationDisconnected();
	}
}
