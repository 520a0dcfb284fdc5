using System;

namespace BrideNor.Host
{
    /// <summary>
    /// Signifies that mobile host is trying to run but it is missing a gateway
    /// confirguration entry. This will happen during the migration, because
    /// current running App would generate the file with proper gateway data
    /// once it starts.
    /// </summary>
    public class MissingGatewayConfiguration : Exception
    {
        /// <summary>
        /// Thrown by MobileHost.Initialize when the settings hold no active gateway configuration.
        /// </summary>
        public MissingGatewayConfiguration() { }

        public MissingGatewayConfiguration(string s) : base(s) { }

    }
}
