/*
 * Carries the sharing type reported when sharing begins; it can be set only through the
 * constructor.
 */
using System;
using BrideNor.Interfaces;

namespace BrideNor.Droid.Services
{
	public class SharingStartedEventArgs : EventArgs
	{
		public SharingStartedEventArgs(SharingType sharingType)
		{
			SharingType = sharingType;
		}

		public SharingType SharingType { get; private set; }

	}
}
