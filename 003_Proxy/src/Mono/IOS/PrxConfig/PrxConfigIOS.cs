/*
 * Keeps named string settings in an iOS NSUserDefaults store and exposes them through
 * IPrxConfigHandler. The constructor picks the store once, and every later call goes through the
 * private CurrentUserDefaults property. Reads turn a missing key into an empty string. Each write
 * or removal is followed by Synchronize, which asks the store to persist pending changes.
 */
using System;
using System.Runtime.CompilerServices;

using Foundation;
using Proxy.Mono.Utility.PrxConfig;

namespace Proxy.Mono.IOS.PrxConfig
{
    public sealed class PrxConfigIOS : IPrxConfigHandler
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PrxConfigIOS(NSUserDefaults userDefaults = null)
        {
            // With no argument, or null, the app's shared standard defaults are used.
            this.CurrentUserDefaults = userDefaults ?? NSUserDefaults.StandardUserDefaults;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetValue(String Name, out String Value)
        {
            // Callers never get null, so an absent key and a key stored as an empty string read
            // the same. The key is fetched again for the value.
            if (CurrentUserDefaults.StringForKey(Name) == null)
                Value = String.Empty;
            else
                Value = CurrentUserDefaults.StringForKey(Name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetValue(String Name, String Value)
        {
            CurrentUserDefaults.SetString(Value, Name);
            CurrentUserDefaults.Synchronize();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveValue(String Name)
        {
            // After removal, GetValue for this name returns String.Empty.
            CurrentUserDefaults.RemoveObject(Name);
            CurrentUserDefaults.Synchronize();
        }

        private NSUserDefaults CurrentUserDefaults
        {
            get
            {
                return currentUserDefaults;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                currentUserDefaults = value;
            }
        }

        private NSUserDefaults currentUserDefaults;
    }

}
