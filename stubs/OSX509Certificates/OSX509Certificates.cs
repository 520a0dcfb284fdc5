// Stand-in for the macOS keychain trust evaluation (Security framework), which can't be reached
// here: it answers "not macOS", so certificate validation takes the platform-independent path.
using System;
using System.Security.Cryptography.X509Certificates;

namespace Proxy.Mono.Utility.PrxSecSSL.PrxSecCertificates
{
    public static class OSX509Certificates
    {
        public enum SecTrustResult
        {
            Invalid,
            Proceed,
            Confirm,
            Deny,
            Unspecified,
            RecoverableTrustFailure,
            FatalTrustFailure,
            ResultOtherError
        }

        public static readonly bool is_macosx = false;

        public static SecTrustResult TrustEvaluateSsl(X509Chain chain, string hostName)
        {
            return SecTrustResult.Deny;
        }
    }
}
