/*
 * Event data for a service-stopped notification; it carries no fields.
 */
using System;

namespace BrideNor.Droid.Services
{
	public class ServiceStoppedEventArgs: EventArgs
	{
		public ServiceStoppedEventArgs()
		{
		}

	}
}
