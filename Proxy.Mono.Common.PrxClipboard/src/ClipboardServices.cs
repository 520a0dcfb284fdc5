namespace Proxy.Mono.Common.PrxClipboard
{
	/// <summary>
	/// The clipboard services a platform offers the host (IPlatformServices.CreateClipboardServices);
	/// Android returns null, and iOS (app and extension) an empty ClipboardServices.
	/// </summary>
	public class ClipboardServices
	{
	}
}
