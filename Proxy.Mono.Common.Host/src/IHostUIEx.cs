/*
 * Repeats the four IHostEx callbacks and adds notices for a settings context that is added with a
 * workstation ID and PIN, deleted, or changed with an ID.
 */
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Common.Host
{
	public interface IHostUIEx
	{
		void ViewerEnteredJoint(WireProtocolViewerEnteredJointArgs Viewer, string Gateway);
		void ViewerLeftJoint(WireProtocolViewerEnteredJointArgs Viewer, string Gateway);
		
		void FyiMedControlId(WireProtocolFyiControlIdEventArgs e);
		void ClientApplicationDisconnected();
		
		void SettingsContextAdded(string Context, string WorkstationID, string HostPIN);
		void SettingsContextDeleted(string Context);
		void SettingsContextChanged(string Context, int ID);
	}
}
