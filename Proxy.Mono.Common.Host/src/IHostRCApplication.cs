/*
 * Requests a time pause with flags, attributes, an ID and a message, and a resume by ID.
 */
using System;

namespace Proxy.Mono.Common.Host
{
	public interface IHostRCApplication
	{
		void RequestPauseTime(System.Int32 flags, Byte textAttributes, Byte whitespaceAttributes, Int64 pauseID, string message);
		void RequestResumeTime(Int64 pauseID);
	}
}
