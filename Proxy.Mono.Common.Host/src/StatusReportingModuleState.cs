namespace Proxy.Mono.Common.Host
{
	public enum StatusReportingModuleState
	{
		initializing = 0,	// internal indication - has not yet connecctd to server
		error = -1,
		ok = 1
	}
}
