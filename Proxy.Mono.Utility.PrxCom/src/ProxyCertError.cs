using System;

namespace Proxy.Mono.Utility.PrxCom
{
    /// <summary>
    /// An encoded certificate as carried in a certificate error.
    /// </summary>
    public class ProxyEncodedCert
    {
        public enum Format : uint
        {
            X509_ASN_ENCODING = CertEncodings.X509_ASN_ENCODING,
            PKCS_7_ASN_ENCODING = CertEncodings.PKCS_7_ASN_ENCODING
        }

        public uint Encoding { get; set; }
        public byte[] Data { get; set; }
        public byte[] Thumbprint { get; set; }
        public string Name { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
    }

    /// <summary>
    /// A certificate that failed validation, the error (HRESULT) and the action taken on it.
    /// </summary>
    public class ProxyCertError
    {
        public ProxyEncodedCert Cert { get; set; }
        public int Error { get; set; }
        public CertErrorAction Action { get; set; }
    }
}
