/*
 * The host's licence. No licence source exists in this code: nothing holds licence data, reads a
 * key or grants a capability. So it holds no licence: every capability is 0, the licence is not
 * valid, there is no trial and no expiry, and a capability check (017 HostRpcServer's session
 * request) is refused.
 */
namespace Proxy.Mono.Host.PhSettings
{
    /// <summary>
    /// Bits of capability 'C' (connection capabilities).
    /// </summary>
    public enum PrxCpbC : ushort
    {
        CPB_C_FIPS = 0x8000
    }

    public class License
    {
        private static readonly License instance = new License();

        public static License Instance
        {
            get
            {
                return instance;
            }
        }

        private License()
        {
        }

        /// <summary>
        /// The bits of capability 'A', 'B', 'C', ... that the licence grants: none.
        /// </summary>
        public uint CheckCapability(char capability)
        {
            return 0;
        }

        public bool IsLicenseValid
        {
            get
            {
                return false;
            }
        }

        public bool IsDemoLicense
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Days until the trial expires; 0: no trial.
        /// </summary>
        public int TrialExpiration
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Days until the software expires; 0: none.
        /// </summary>
        public int SoftwareExpirationDate
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// The licences held, as a list for the gateway: none.
        /// </summary>
        public string Licenses
        {
            get
            {
                return "";
            }
        }
    }
}
