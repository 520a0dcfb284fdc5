/*
 * Carries the certificate, chain and policy flags from a validation, with the flags' text as its
 * message. A static helper maps such flags to fixed integer codes.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Proxy.Mono.Utility.PrxSecSSL
{
    public class SslException : Exception
    {
        #region Constructors

        public SslException(X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
            : base(policyErrors.ToString())
        {
            this.Certificate = certificate;
            this.Chain = chain;
            this.PolicyError = policyErrors;
        }

        #endregion

        #region Properties

        public X509Certificate Certificate { get; private set; }

        public X509Chain Chain { get; private set; }

        public SslPolicyErrors PolicyError { get; private set; }

        #endregion

        #region Static Methods

        /// <summary>
        /// Checks the flags in a fixed priority: NotAvailable, then ChainErrors, then NameMismatch.
        /// For example, ChainErrors|NameMismatch yields the ChainErrors code -1073430481.
        /// </summary>
        public static int SslPolicyErrorsToHRESULT(SslPolicyErrors policyErrors)
        {
            if (policyErrors == SslPolicyErrors.None)
            {
                return 0;
            }
            else if ((policyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) != SslPolicyErrors.None)
            {
                return -1073430483;
            }
            else if ((policyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None)
            {
                return -1073430481;
            }
            else if ((policyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != SslPolicyErrors.None)
            {
                return -1073430482;
            }

            // Reached only for a nonzero value holding none of the three known flags.
            return -1073430480;
        }

        #endregion
    }
}
