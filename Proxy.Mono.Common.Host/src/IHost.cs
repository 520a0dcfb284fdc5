/*
 * Host-side contract answering whether a connection needs or gets permission, per application or
 * gateway configuration key, plus user notifications and screen-sleep state.
 */
namespace Proxy.Mono.Common.Host
{
	public interface IHost
	{
		bool RequiresPermissionToConnect(string Application);
		bool PermissionToConnectGranted(string Application, IHostApplication AppInstance, string Gateway);
		void UserNotification(string Title, string Text);
		bool ScreenIsAsleep {get;}
		bool GatewayRequiresPermissionToConnect(string GatewayConfigKey);
		bool RequestPermissionToConnect(string GatewayConfigKey, IHostApplication AppInstance, string Gateway);
	}
}
