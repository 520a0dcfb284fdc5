/*
 * UI contract for permission prompts: RequestPermissionToConnect returns nothing and sits beside a
 * PermissionGrantedEvent whose args hold a granted flag, while RequestPermissionToConnectEx
 * returns a bool. The UI also shows notifications and reports screen sleep.
 */
using System;

namespace Proxy.Mono.Common.Host
{

	public class PermissionGrantedEventArgs : EventArgs
	{
		public PermissionGrantedEventArgs (bool permissionGranted)
		{
			PermissionGranted = permissionGranted;
		}
		
		public bool PermissionGranted { get; private set; }
	}

	public interface IHostUI
	{
		void RequestPermissionToConnect(string Application, IHostApplication AppInstance, string Gateway);
		event EventHandler<PermissionGrantedEventArgs> PermissionGrantedEvent;
		void UserNotification(string Title, string Text);
		bool ScreenIsAsleep {get;}
		bool RequestPermissionToConnectEx(string Application, int Permission, int Timeout, IHostApplication AppInstance, string Gateway);
	}
}
