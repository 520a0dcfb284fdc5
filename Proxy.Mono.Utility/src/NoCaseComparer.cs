/*
 * String equality comparer for dictionaries and sets that pairs an EqualsNoCase check with an
 * ordinal case-insensitive hash.
 */
using System;
using System.Collections;
using System.Collections.Generic;


namespace Proxy.Mono.Utility
{
    public class NoCaseComparer : IEqualityComparer<string>
    {
        public bool Equals(string a, string b)
        { 
            return a.EqualsNoCase(b);
        }
        /// <summary>
        /// Strings that Equals accepts must hash alike, so EqualsNoCase has to match ordinal
        /// case-insensitive rules.
        /// </summary>
        public int GetHashCode(string x)
        { 
            return StringComparer.OrdinalIgnoreCase.GetHashCode(x);
        }
    }
}
