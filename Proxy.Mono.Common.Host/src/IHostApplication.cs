/*
 * Contract for a hosted application that can be started, stopped and sent an error code;
 * AppIdEventArgs carries a Guid to ApplicationDisconnected handlers.
 */
using System;

using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Common.Host
{
	public class AppIdEventArgs : EventArgs
	{
		public AppIdEventArgs (Guid id)
		{
			Id = id;
		}
		
		public Guid Id { get; private set; }
	}
	
	public interface IHostApplication
	{
		event EventHandler<AppIdEventArgs> ApplicationDisconnected;
		void Start();
		bool Stop();
		void SendError(int error);
		Guid Id { get; }
		string Application { get; }
		ClientApplication ClientApplicationInstance {get;}
	}
}
