namespace Proxy.Mono.Host.PhServer
{
    public static class Misc
    {
        /// <summary>
        /// What a log shows of a secret (shared secret, PIN): whether it is set, not its value.
        /// </summary>
        public static string HideSecret(string secret)
        {
            return string.IsNullOrEmpty(secret) ? "" : "********";
        }
    }
}
