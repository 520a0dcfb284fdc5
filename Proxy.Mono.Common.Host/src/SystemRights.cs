namespace Proxy.Mono.Common.Host
{	
	// keep these in the order they should display in the UI
	public enum SystemRights
	{
		DELETE = 0x00010000,
		READ_CONTROL = 0x00020000,
		WRITE_DAC = 0x00040000,
		WRITE_OWNER = 0x00080000,
		SYNCHRONIZE = 0x00100000
	}
}
