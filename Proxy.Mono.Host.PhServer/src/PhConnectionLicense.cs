namespace Proxy.Mono.Host.PhServer
{
    /// <summary>
    /// The connection capabilities a licence grants: bits of capability 'C'
    /// (License.CheckCapability('C')), one per kind of session a gateway may request. The code
    /// names no values; these are chosen here (none is 0, so each must be granted).
    /// </summary>
    public static class PhConnectionLicense
    {
        [System.Flags]
        public enum ConnectionCapability : uint
        {
            ConnectionCapabilityRemoteAccess = 0x0001,  // cRC2
            ConnectionCapabilityMailbox = 0x0002,       // cMP4
            ConnectionCapabilityProxyRC = 0x0004,       // cHD
            ConnectionCapabilityClipboard = 0x0008,     // cCL
            ConnectionCapabilityTM = 0x0010             // cTM
        }
    }
}
