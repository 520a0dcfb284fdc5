/*
 * Stores configuration values in an NSUserDefaults instance under string keys, as plain strings,
 * string-to-string dictionaries, or lists of such dictionaries. Writes build NSString keys and
 * values into Foundation dictionaries and arrays. Reads convert them back to .NET strings with
 * ToString. All methods share the one defaults instance chosen in the constructor. Save flushes
 * through Synchronize, Reload does nothing, and the user-preference methods only log an error.
 */
using Foundation;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxLog;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Proxy.Mono.IOS.PrxConfig
{
	public class PrxConfigIOS : IPrxConfigHandler
	{
		/// <summary>
		/// Shared by every read and write; assigned only once, through the write-only property in
		/// the constructor.
		/// </summary>
		NSUserDefaults currentUserDefaults;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public PrxConfigIOS(NSUserDefaults userDefaults = null)
		{
			// A null argument falls back to the app's standard defaults, so callers can omit it.
			CurrentUserDefaults = userDefaults ?? NSUserDefaults.StandardUserDefaults;
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetValue(string Name, out string Value)
        {
            // NSUserDefaults gives null when the key is missing or holds a non-string value.
            Value = currentUserDefaults.StringForKey(Name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetValue(string Name, string Value)
        {
            currentUserDefaults.SetString(Value, Name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetValue(string Name, out Dictionary<string, string> Value)
        {
            // The result is never null: a missing key, or a value that is not a dictionary, yields
            // an empty dictionary.
            Value = new Dictionary<string, string>();
            NSDictionary d = currentUserDefaults.DictionaryForKey(Name);
            if (d == null)
                return;
            foreach (var kv in d)
            {
                // Keys and values pass through ToString, so non-string entries come back as their
                // text form.
                Value[kv.Key.ToString()] = kv.Value.ToString();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetValue(string Name, Dictionary<string, string> Value)
        {
            NSMutableDictionary d = new NSMutableDictionary();
            foreach (var kv in Value)
            {
                NSString k = new NSString(kv.Key.ToString());
                NSString v = new NSString(kv.Value.ToString());
                d.SetValueForKey(v, k);
            }
            // The mutable dictionary is copied into an immutable NSDictionary before it is stored.
            NSDictionary nsDict = new NSDictionary(d);
            currentUserDefaults.SetValueForKey(nsDict, new NSString(Name));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetUserPreferenceValue(string Name, out string Value)
        {
            // Always returns null whatever the name, after logging the call as unsupported.
            Value = null;
            Debug.Log.WriteError($"Config.GetUserPreferenceValue({Name}): Not supported. Returning null.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetUserPreferenceValue(string Name, string Value)
        {
            Debug.Log.WriteError($"Config.SetUserPreferenceValue({Name}, {Value}): Not supported. Request ignored.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetValue(string Name, out List<Dictionary<string, string>> Value)
        {
            Value = new List<Dictionary<string, string>>();
            // Anything under the key that is not an NSArray, or no value at all, gives an empty
            // list.
            NSArray List = currentUserDefaults.ValueForKey(new NSString(Name)) as NSArray;
            if (List == null)
                return;
            for (nuint i = 0; i < List.Count; i++)
            {
                // Each element is read as an NSDictionary and flattened into a new string
                // dictionary in the same order.
                NSDictionary d = List.GetItem<NSDictionary>(i);
                var d2 = new Dictionary<string, string>();
                foreach (var kv in d)
                {
                    d2[kv.Key.ToString()] = kv.Value.ToString();
                }
                Value.Add(d2);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetValue(string Name, List<Dictionary<string, string>> Value)
        {
            // One Foundation dictionary per list entry, so an empty list stores an empty array
            // under the key.
            NSMutableDictionary[] ValueList = new NSMutableDictionary[Value.Count];
            for (int i = 0; i < ValueList.Length; i++)
            {
                Dictionary<string, string> dict = Value[i];
                NSMutableDictionary d = new NSMutableDictionary();
                foreach (var kv in dict)
                {
                    NSString k = new NSString(kv.Key.ToString());
                    NSString v = new NSString(kv.Value.ToString());
                    d.SetValueForKey(v, k);
                }
                ValueList[i] = d;
            }

            NSArray nsArr = NSArray.FromNSObjects(ValueList);
            currentUserDefaults.SetValueForKey(nsArr, new NSString(Name));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveValue(string Name)
        {
            currentUserDefaults.RemoveObject(Name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            // Synchronize writes pending changes so they persist before returning.
            currentUserDefaults.Synchronize();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reload()
        {
            // do nothing!
        }

        /// <summary>
        /// Write-only; methods use the backing field directly.
        /// </summary>
        private NSUserDefaults CurrentUserDefaults
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => currentUserDefaults = value;
        }
    }
}
