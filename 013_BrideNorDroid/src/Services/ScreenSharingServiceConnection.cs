/*
 * Hands a local screen-sharing service to its clients. The binder wraps a direct reference to the
 * service. When binding completes, the connection stores that binder, marks it bound and raises
 * ServiceConnected. On disconnect it clears the flag and raises ServiceDisconnected.
 */
using System;
using Android.Content;
using Android.OS;
using Proxy.Mono.Utility.PrxLog;

namespace BrideNor.Droid.Services
{
	internal class ScreenSharingServiceBinder : Binder
	{
		protected ScreenSharingService service;

		public ScreenSharingService Service => service;

		public bool IsBound { get; set; }

		public ScreenSharingServiceBinder(ScreenSharingService service)
		{
			this.service = service;
		}
	}

	internal class ScreenSharingServiceConnection : Java.Lang.Object, IServiceConnection
	{
		public event EventHandler<ServiceConnectedEventArgs> ServiceConnected;
		public event EventHandler<EventArgs> ServiceDisconnected;

		protected ScreenSharingServiceBinder binder;

		public ScreenSharingServiceBinder Binder { get => binder; set => binder = value; }

		InstanceLogger instanceLogger;

		InstanceLogger Log
		{
			get
			{
				// Created on first use rather than in the constructor.
				if (instanceLogger == null)
					instanceLogger = new InstanceLogger(DebugLogger.Log, this);
				return instanceLogger;
			}
		}


		public void OnServiceConnected(ComponentName name, IBinder service)
		{
			// Only this binder type is accepted; any other IBinder is ignored and no event is
			// raised.
			if (service is ScreenSharingServiceBinder _service)
			{
				Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnServiceConnected Service is bound");
				binder = _service;
				binder.IsBound = true;
				// Handlers get the untyped IBinder and must cast it to reach Service.
				ServiceConnected?.Invoke(this, new ServiceConnectedEventArgs() { Binder = service });
			}
		}

		public void OnServiceDisconnected(ComponentName name)
		{
			// Clears the flag on the stored binder object, so any holder of that binder sees it
			// unbound.
			binder.IsBound = false;
			Log.WriteInfo(PlatformLogFlags.AndroidLogFlag, "OnServiceDisconnected Service is unbound");
			ServiceDisconnected?.Invoke(this, EventArgs.Empty);
		}
	}

	public class ServiceConnectedEventArgs : EventArgs
	{
		public IBinder Binder { get; set; }
	}
}
