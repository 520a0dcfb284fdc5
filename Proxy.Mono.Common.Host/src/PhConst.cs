/*
 * Class exposing PASSWORD_LEN as a compile-time constant; instances hold no state.
 */
using System;

namespace Proxy.Mono.Common.Host
{	
	public class PhConst
	{
		public PhConst ( )
		{
		}

		public const Int32 PASSWORD_LEN = 17;
	}
}
