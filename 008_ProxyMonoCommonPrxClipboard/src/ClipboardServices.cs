namespace Proxy.Mono.Common.PrxClipboard
{
	/// <summary>
	/// The clipboard services a platform offers the host (IPlatformServices.CreateClipboardServices);
	/// the platforms of this app offer none and return null.
	/// </summary>
	public class ClipboardServices
	{
	}
}
