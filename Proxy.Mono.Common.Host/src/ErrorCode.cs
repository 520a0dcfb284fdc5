namespace Proxy.Mono.Common.Constants
{
	public static class ErrorCode
	{
		public const int A_OK = 0;
		public const int A_INVALID_ARG = -1978728190;	// 0x8A0F0002
	}
}
