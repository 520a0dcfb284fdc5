/*
 * Sequential codes, not flags: Terminal is 3, not Clipboard combined with RemoteControl.
 */
namespace Proxy.Mono.Common.Host
{
    public enum HostApplicationType
	{
		None = 0x0,
		RemoteControl = 0x1,
		Clipboard = 0x2,
		Terminal = 0x3
	}
}
