/*
 * Declares the contract for a named settings store, whose values can be read, written or removed
 * as a string, a string dictionary or a list of dictionaries. It also has separate string-only
 * user preferences, plus explicit Save and Reload.
 */
using System.Collections.Generic;

namespace Proxy.Mono.Utility.PrxConfig
{
    /// <summary>
    /// the interface for the ProxyConfig
    /// sub folder inside the ProxyConfig
    /// assembly
    /// </summary>
    public interface IPrxConfigHandler
    {
        void GetValue(string Name, out string Value);
        void GetValue(string Name, out Dictionary<string, string> Value);
        void GetValue(string Name, out List<Dictionary<string, string>> Value);
        void SetValue(string Name, string Value);
        void SetValue(string Name, Dictionary<string, string> Value);
        void SetValue(string Name, List<Dictionary<string, string>> Value);
        void RemoveValue(string Name);
        void GetUserPreferenceValue(string Name, out string Value);
        void SetUserPreferenceValue(string Name, string Value);
        void Save();
        void Reload();
    }
}
