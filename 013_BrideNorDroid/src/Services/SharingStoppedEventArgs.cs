/*
 * Event data for a sharing-stopped notification; it carries no fields.
 */
using System;
using BrideNor.Interfaces;

namespace BrideNor.Droid.Services
{
	public class SharingStoppedEventArgs : EventArgs
	{
		public SharingStoppedEventArgs()
		{
		}
	}
}
