using System;

namespace Proxy.Mono.Utility
{
    public static class StringExtensions
    {
        public static bool EqualsNoCase(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
