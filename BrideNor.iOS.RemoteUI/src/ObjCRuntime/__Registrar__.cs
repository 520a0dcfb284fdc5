/*
 * Maps the managed BroadcastViewController to an Objective-C name with its registration skipped,
 * and supplies an IManagedRegistrar whose wrapper-type registration adds no entries.
 */
#nullable disable
#pragma warning disable  // File contents are auto-generated

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

using Foundation;

using ObjCRuntime;
[assembly: Register ("BroadcastViewController", typeof (BrideNor.iOS.RemoteUI.BroadcastViewController), SkipRegistration = true)]
namespace ObjCRuntime {
	public sealed class __Registrar__ : IManagedRegistrar {
		[MethodImplAttribute (MethodImplOptions.NoInlining)]
		public __Registrar__ ()
		{
		}

		/// <summary>
		/// Leaves the passed dictionary unchanged, so this registrar contributes no wrapper type
		/// mappings.
		/// </summary>
		[MethodImplAttribute (MethodImplOptions.NoInlining)]
		void IManagedRegistrar.RegisterWrapperTypes (Dictionary<RuntimeTypeHandle, RuntimeTypeHandle> type)
		{
		}
	} // class __Registrar__
} // namespace ObjCRuntime
