/*
 * Settable property bag describing one gateway configuration, from its key, naming and network
 * endpoint to security data, integer mode codes, last update and connect times, last status and
 * certificate error.
 */
using System;

using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Common.Host
{
	public interface IGatewayConfig
	{
		string Key { get; set; }
		string Name { get; set; }
		string StationSpecifier { get; set; }
		string Address { get; set; }
		string Protocol { get; set; }
		int Port { get; set; }
		int ControlMode { get; set; }
		string GatewayGUID { get; set; }
		string AuthenticatedIdentity { get; set; }
		string SharedSecret { get; set; }
		DateTime LastUpdate { get; set; }
		DateTime LastConnect { get; set; }
		int LastStatus { get; set; }
		int SecurityModel { get; set; }
		int Ordinal { get; set; }
		ProxyCertError CertError { get; set; }
		int StatusReportingProtocol { get; set; }
		string SettingsContext { get; set; }
	}
}
