/*
 * Holds host start-up settings: debug flags, platform and mode, where settings come from, console
 * URLs, a gateway workstation ID, a registration flag and a context. Instance builds one shared
 * object on first read, and ResetInstance drops it so the next read creates a fresh one with the
 * constructor defaults. CopyFrom makes one state match another, ToString renders every property,
 * and ConvertToCommandLine turns the set values into switch strings in a fixed order.
 */
using System.Collections.Generic;

using Proxy.Mono.Common.Host;

using PlatformHostModeEnum = Proxy.Mono.Common.Host.HostServerMode;

namespace Proxy.Mono.Common.Host
{
	public class HostModuleState
	{
		/// <summary>
		/// Null until the first Instance read, and null again after ResetInstance.
		/// </summary>
		private static HostModuleState instance;

		public static HostModuleState Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new HostModuleState();
				}
				return instance;
			}
		}
		
		/// <summary>
		/// Objects already obtained from Instance keep their values, while later reads get a new
		/// default state.
		/// </summary>
		public static void ResetInstance()
		{
			instance = null;
		}

		/// <summary>
		/// The HOD settings sources, version, URLs, workstation ID and Context are left null, which
		/// ConvertToCommandLine treats like empty strings, so a fresh state yields an empty list.
		/// </summary>
		public HostModuleState (HostServerPlatform serverPlatform = HostServerPlatform.DOTNET, PlatformHostModeEnum serverMode = PlatformHostModeEnum.Normal)
		{
			ServerPlatform = serverPlatform;
			ServerMode = serverMode;
			DebugMode = false;
			DebugValue = "";
			FromCommandLine = false;
			FromOtherInstance = 0;		// would have to have checked command line to know where to look for this
			RegisterURL = false;
		}

		public bool DebugMode { get; set; }
		public string DebugValue { get; set; }
		public bool FromCommandLine { get; set; }
		public int FromOtherInstance { get; set; }
		public HostServerPlatform ServerPlatform { get; set; }
		public PlatformHostModeEnum ServerMode { get; set; }
		public string HODSettingsFile { get; set; }
		public string HODSettingsUrl { get; set; }
		public string HODSettingsBlob { get; set; }
		public string HODVersion { get; set; }
		public string WebConsoleURL { get; set; }
		public string WebConsolAppsURL { get; set; }
		public string GatewayWorkstationID { get; set; }
		public bool RegisterURL { get; set; }
		public string Context { get; set; }

		/// <summary>
		/// Assigns all fifteen properties, null strings included, so both objects then give the
		/// same ToString and command line; a null state throws NullReferenceException.
		/// </summary>
		public void CopyFrom(HostModuleState state)
		{
			DebugMode = state.DebugMode;
			DebugValue = state.DebugValue;
			FromCommandLine = state.FromCommandLine;
			FromOtherInstance = state.FromOtherInstance;
			ServerPlatform = state.ServerPlatform;
			ServerMode = state.ServerMode;
			HODSettingsFile = state.HODSettingsFile;
			HODSettingsUrl = state.HODSettingsUrl;
			HODSettingsBlob = state.HODSettingsBlob;
			HODVersion = state.HODVersion;
			WebConsoleURL = state.WebConsoleURL;
			WebConsolAppsURL = state.WebConsolAppsURL;
			GatewayWorkstationID = state.GatewayWorkstationID;
			RegisterURL = state.RegisterURL;
			Context = state.Context;
		}

		public override string ToString()
		{
			return string.Format("[HostModuleState: DebugMode={0}, DebugValue={1}, FromCommandLine={2}, FromOtherInstance={3}, ServerPlatform={4}, ServerMode={5}, HODSettingsFile={6}, HODSettingsUrl={7}, HODSettingsBlob={8}, HODVersion={9}, WebConsoleURL={10}, WebConsolAppsURL={11}, GatewayWorkstationID={12}, RegisterURL={13}, Context={14}]", 
				DebugMode, DebugValue, FromCommandLine, FromOtherInstance, ServerPlatform, ServerMode, HODSettingsFile, HODSettingsUrl, HODSettingsBlob, HODVersion, WebConsoleURL, WebConsolAppsURL, GatewayWorkstationID, RegisterURL, Context);
		}
		
		/// <summary>
		/// Each entry is one string holding a switch and its value separated by a space, and values
		/// are not quoted. DebugMode, DebugValue, FromCommandLine, ServerPlatform and ServerMode
		/// are never written. Example: FromOtherInstance 3 and RegisterURL true give
		/// "--from_instance 3" and then "--registerURL".
		/// </summary>
		public List<string> ConvertToCommandLine()
		{
			List<string> toReturn = new List<string>();
			
			if(FromOtherInstance != 0)
			{
				toReturn.Add(string.Format("--from_instance {0}", FromOtherInstance));
			}
			
			// Only one settings source is emitted, in the order file, then URL, then blob: with
			// both file and URL set, only --file appears.
			if(!string.IsNullOrEmpty(HODSettingsFile))
			{
				toReturn.Add(string.Format("--file {0}", HODSettingsFile));
			}
			else if(!string.IsNullOrEmpty(HODSettingsUrl))
			{
				toReturn.Add(string.Format("--hod {0}", HODSettingsUrl));
			}
			else if(!string.IsNullOrEmpty(HODSettingsBlob))
			{
				toReturn.Add(string.Format("--hodsettings {0}", HODSettingsBlob));
			}
			
			if(!string.IsNullOrEmpty(HODVersion))
			{
				toReturn.Add(string.Format("--ver {0}", HODVersion));
			}
			
			if(!string.IsNullOrEmpty(WebConsoleURL))
			{
				toReturn.Add(string.Format("--wc {0}", WebConsoleURL));
			}
			
			if(!string.IsNullOrEmpty(WebConsolAppsURL))
			{
				toReturn.Add(string.Format("--wcapps {0}", WebConsolAppsURL));
			}
			
			if(!string.IsNullOrEmpty(GatewayWorkstationID))
			{
				toReturn.Add(string.Format("--gwsid {0}", GatewayWorkstationID));
			}
			
			if(RegisterURL)
			{
				toReturn.Add(string.Format("--registerURL"));
			}
			
			if(!string.IsNullOrEmpty(Context))
			{
				toReturn.Add(string.Format("--context {0}", Context));
			}
			
			return toReturn;
		}
	}
}
