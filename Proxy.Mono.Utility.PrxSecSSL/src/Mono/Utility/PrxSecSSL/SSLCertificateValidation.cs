/*
 * Decides whether a remote server's TLS certificate is accepted. It weighs the platform's policy
 * errors against three values fixed at construction: an allow-untrusted switch, a ProxyCertError
 * action and a host name. ValidateRemoteCertificate logs its inputs and clears the
 * missing-certificate flag when a certificate is present. It then hands off to a macOS path, which
 * asks OSX509Certificates to evaluate the chain against the host name, or to a general path that
 * relies on the incoming flags alone. Both paths fall back to the same local overrides when errors
 * remain, and every result comes with an SslException recording the certificate, chain and flags.
 */
using System;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Proxy.Mono.Utility.PrxSecSSL
{
    using PrxCom;
    using PrxLog;
    using PrxSecCertificates;

    /// <summary>
    /// Apart from the lazily created logger, its state is set once by the constructor and only read
    /// afterwards.
    /// </summary>
    public class SSLCertificateValidation
    {
        /// <summary>
        /// Passed as the first argument to every Log.WriteInfo and Log.WriteError call in this
        /// class.
        /// </summary>
        private const ulong LogServerSSLDetail = 4096;

        /// <summary>
        /// Backing field for Log; stays null until the property is first read.
        /// </summary>
        private InstanceLogger instanceLogger;

        #region Constructors

        /// <summary>
        /// Stores the three inputs unchecked, so a null certErrorWithAction simply turns off the
        /// action-based overrides and a null hostName reaches the macOS trust evaluation as is.
        /// </summary>
        public SSLCertificateValidation(bool allowUnstrustedCertificate, 
            ProxyCertError certErrorWithAction, 
            string hostName)
        {
            this.AllowUnstrustedCertificate = allowUnstrustedCertificate;
            this.CertErrorWithAction = certErrorWithAction;
            this.HostName = hostName;
        }

        #endregion

        #region Validate Remote Certificate

        /// <summary>
        /// sslException is set on every return, success included, so callers must read the returned
        /// bool for the outcome and use the exception only for its certificate, chain and flags.
        /// </summary>
        public bool
            ValidateRemoteCertificate(X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors, out SslException sslException)
        {
            sslException = null;

            Log.WriteInfo(LogServerSSLDetail, 
                "ValidateRemoteCertificate Policy Error: {0}", sslPolicyErrors);

            Log.WriteInfo(LogServerSSLDetail, 
                "ValidateRemoteCertificate Host Name: {0}, Allow Untrusted Certificate: {1}", 
                this.HostName, this.AllowUnstrustedCertificate);

            // With a certificate in hand the NotAvailable flag is dropped, e.g.
            // NotAvailable|ChainErrors becomes ChainErrors, while a null certificate leaves the
            // flags as they came.
            if (certificate != null)
            {
                // a certificate is present
                sslPolicyErrors &= ~SslPolicyErrors.RemoteCertificateNotAvailable;

                Log.WriteInfo(LogServerSSLDetail,
                    "ValidateRemoteCertificate Certificate(subject: {0}, issuer: {1}, hash: {2}, expiration date: {3})",
                    certificate.Subject, certificate.Issuer, certificate.GetCertHashString(), certificate.GetExpirationDateString());
            }

            // Error is only logged; the decisions below read just Action and Cert.
            if (CertErrorWithAction != null)
            {
                Log.WriteInfo(LogServerSSLDetail,
                    "ValidateRemoteCertificate CertErrorWithAction(Certificate Name: {0}, Error: 0x{1:x8}, Action: {2})",
                    (CertErrorWithAction.Cert != null) ? CertErrorWithAction.Cert.Name : "<none>", 
                    CertErrorWithAction.Error, 
                    CertErrorWithAction.Action);
            }

            // On macOS the keychain is asked before the local overrides; elsewhere only the
            // incoming flags and the overrides count, and HostName is only logged.
            if (OSX509Certificates.is_macosx)
            {
                return ValidateRemoteCertificateOSX(certificate, chain, sslPolicyErrors, out sslException);
            }
            else
            {
                return ValidateRemoteCertificateAll(certificate, chain, sslPolicyErrors, out sslException);
            }
        }

        private bool 
            ValidateRemoteCertificateAll(X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors, out SslException sslException)
        {
            Log.WriteInfo(LogServerSSLDetail, 
                "ValidateRemoteCertificateAll Policy Errors: {0}", sslPolicyErrors);

            sslException = null;

            // No platform errors: accept at once, before any override is consulted, and report
            // None.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                Log.WriteInfo(LogServerSSLDetail,
                    "ValidateRemoteCertificateAll Certificate is trusted by system's policy.");

                sslException = new SslException(certificate, chain, SslPolicyErrors.None);
                return true;
            }

            bool isCertificateTrusted = false;

            // AllowUnstrustedCertificate wins outright; CertErrorWithAction is consulted only when
            // it is false.
            if (this.AllowUnstrustedCertificate)
            {
                Log.WriteInfo(LogServerSSLDetail,
                    "ValidateRemoteCertificateAll Certificate is trusted by AllowUnstrustedCertificate local policy.");

                isCertificateTrusted = true;
            }
            else if (CertErrorWithAction != null)
            {
                // other checks
                if (CertErrorWithAction.Action == CertErrorAction.certAcceptAny)
                {
                    Log.WriteInfo(LogServerSSLDetail,
                        "ValidateRemoteCertificateAll Certificate is trusted by CertErrorAction.certAcceptAny policy.");

                    isCertificateTrusted = true;
                }
                else if (
                    (CertErrorWithAction.Action == CertErrorAction.certAcceptCertWithError) 
                    && 
                    (CertErrorWithAction.Cert != null)
                    &&
                    (certificate != null)
                    &&
                    (Enumerable.SequenceEqual<byte>(CertErrorWithAction.Cert.Thumbprint, certificate.GetCertHash()))
                    )
                {
                    // Reached only when the stored certificate's Thumbprint bytes equal the
                    // presented certificate's hash bytes in the same order and length; a missing
                    // stored or presented certificate fails the match.
                    Log.WriteInfo(LogServerSSLDetail,
                        "ValidateRemoteCertificateAll Certificate is trusted by CertErrorAction.certAcceptCertWithError policy.");

                    isCertificateTrusted = true;
                }
            }

            // Rejected: the exception carries the adjusted flags, which SslPolicyErrorsToHRESULT
            // can turn into a code.
            if (!isCertificateTrusted)
            {
                Log.WriteError(LogServerSSLDetail,
                    "ValidateRemoteCertificateAll Certificate is not trusted.");

                sslException = new SslException(certificate, chain, sslPolicyErrors);
                return false;
            }

            // From here the outcome is fixed as trusted; the name, chain-error and chain-status
            // checks below only write log entries.
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.RemoteCertificateNameMismatch)
            {
                Log.WriteInfo(LogServerSSLDetail,
                    "ValidateRemoteCertificateAll Certificate is trusted because in debug mode we ignore certificate name mismatch error.");
            }

            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None)
            {
                Log.WriteError(LogServerSSLDetail,
                    "ValidateRemoteCertificateAll Certificate is not trusted because it has no SslPolicyErrors.RemoteCertificateChainErrors in it.");
            }

            // check if it is selfsigned
            if ((chain != null) && (chain.ChainStatus != null))
            {
                // Status entries of UntrustedRoot or PartialChain on a certificate whose Subject
                // equals its Issuer are logged as self-signed and skipped; any other entry that is
                // not NoError is logged with its flag.
                foreach (var chainElement in chain.ChainStatus)
                {
                    if (certificate.Subject == certificate.Issuer)
                    {
                        if (chainElement.Status == X509ChainStatusFlags.UntrustedRoot || chainElement.Status == X509ChainStatusFlags.PartialChain)
                        {
                            Log.WriteError(LogServerSSLDetail,
                                "ValidateRemoteCertificateAll Certificate is self-signed.");

                            // self-signed, we don't check for it anymore
                            continue;
                        }
                    }

                    if (chainElement.Status != X509ChainStatusFlags.NoError)
                    {
                        Log.WriteError(LogServerSSLDetail,
                            "ValidateRemoteCertificateAll Certificate has errors in the certificate chain: {0}.", chainElement.Status);
                    }
                }
            }

            Log.WriteInfo(LogServerSSLDetail,
                "ValidateRemoteCertificateAll Certificate is trusted by our policy.");

            // Unlike the system-trusted return, the exception keeps the remaining flags, recording
            // which errors local policy accepted.
            sslException = new SslException(certificate, chain, sslPolicyErrors);
            return true;
        }

        /// <summary>
        /// Follows the same override rules as the general path, but the keychain evaluation comes
        /// first and there is no chain-status logging.
        /// </summary>
        private bool
            ValidateRemoteCertificateOSX(X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors, out SslException sslException)
        {
            Log.WriteInfo(LogServerSSLDetail, 
                "ValidateRemoteCertificateOSX Policy Errors: {0}", sslPolicyErrors);

            sslException = null;

            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                Log.WriteInfo(LogServerSSLDetail,
                    "ValidateRemoteCertificateOSX Certificate is trusted by SslPolicyErrors.None policy.");

                sslException = new SslException(certificate, chain, SslPolicyErrors.None);
                return true;
            }

            // Runs only when the platform reported errors; the chain is evaluated against
            // HostName.
            OSX509Certificates.SecTrustResult trustResult = OSX509Certificates.TrustEvaluateSsl(chain, this.HostName);

            Log.WriteInfo(LogServerSSLDetail,
                "ValidateRemoteCertificateOSX OSX509Certificates.TrustEvaluateSsl() returns: {0}.", trustResult);

            // Both Proceed and Unspecified count as trusted, and the returned exception then
            // reports None even though the incoming flags did not.
            if (trustResult == OSX509Certificates.SecTrustResult.Proceed ||
                trustResult == OSX509Certificates.SecTrustResult.Unspecified)
            {
                Log.WriteInfo(LogServerSSLDetail, 
                    "ValidateRemoteCertificateOSX Certificate is trusted by keychain.");

                sslException = new SslException(certificate, chain, SslPolicyErrors.None);
                return true;
            }

            bool isCertificateTrusted = false;

            // Reached when the keychain result is neither Proceed nor Unspecified; the overrides
            // follow the same order as in ValidateRemoteCertificateAll.
            if (this.AllowUnstrustedCertificate)
            {
                Log.WriteInfo(LogServerSSLDetail,
                    "ValidateRemoteCertificateOSX Certificate is trusted by AllowUnstrustedCertificate local policy.");

                isCertificateTrusted = true;
            }
            else if (this.CertErrorWithAction != null)
            {
                // other checks
                if (this.CertErrorWithAction.Action == CertErrorAction.certAcceptAny)
                {
                    Log.WriteInfo(LogServerSSLDetail,
                       "ValidateRemoteCertificateOSX Certificate is trusted by CertErrorAction.certAcceptAny policy.");

                    isCertificateTrusted = true;
                }
                else if (
                    (CertErrorWithAction.Action == CertErrorAction.certAcceptCertWithError) 
                    && 
                    (CertErrorWithAction.Cert != null)
                    &&
                    (certificate != null)
                    &&
                    Enumerable.SequenceEqual<byte>(CertErrorWithAction.Cert.Thumbprint, certificate.GetCertHash()))
                {
                    Log.WriteInfo(LogServerSSLDetail,
                        "ValidateRemoteCertificateOSX Certificate is trusted by CertErrorAction.certAcceptCertWithError policy.");

                    isCertificateTrusted = true;
                }
            }

            if (!isCertificateTrusted)
            {
                Log.WriteError(LogServerSSLDetail,
                    "ValidateRemoteCertificateOSX Certificate is not trusted.");

                sslException = new SslException(certificate, chain, sslPolicyErrors);
                return false;
            }

            Log.WriteInfo(LogServerSSLDetail, 
                "ValidateRemoteCertificateOSX Certificate is trusted.");

            // Trusted by an override: the exception keeps the incoming flags, as in the general
            // path.
            sslException = new SslException(certificate, chain, sslPolicyErrors);
            return true;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Set only by the constructor; when true, a certificate with platform errors is accepted
        /// without consulting CertErrorWithAction.
        /// </summary>
        public bool AllowUnstrustedCertificate { get; private set; }

        /// <summary>
        /// May be null, in which case only the platform result and AllowUnstrustedCertificate
        /// decide.
        /// </summary>
        public ProxyCertError CertErrorWithAction { get; private set; }

        /// <summary>
        /// Takes part in a decision only on macOS, where it is passed to TrustEvaluateSsl.
        /// </summary>
        public string HostName { get; private set; }

        /// <summary>
        /// Created on first read and cached in instanceLogger, wrapping the shared Debug.Log
        /// together with this instance.
        /// </summary>
        private InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                {
                    instanceLogger = new InstanceLogger(Debug.Log, this);
                }
                return instanceLogger;
            }
        }

        #endregion
    }
}
