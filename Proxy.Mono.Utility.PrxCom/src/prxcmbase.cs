using System;

namespace Proxy.Mono.Utility.PrxCom
{
    #region Enums

    /// <summary>
    /// Security types.
    /// </summary>
    enum ProxySecurityType : int
    {
        sectypeGatewayDataServices = 1,
        sectypeGatewaySettings = 2,
        sectypeGatewayOperations = 3,

        sectypeGroupGroupAccess = 4,
        sectypeGroupHostAccess = 5,
        sectypeGroupSessionAccess = 6,

        sectypeWorkstationHostAccess = 7,
        sectypeWorkstationSessionAccess = 8,

        sectypeHostService = 9,
        sectypeHostAdmin = 10,
        sectypeHostSettings = 11,
        sectypeHostTSUsers = 12
    }

    /// <summary>
    /// Account Type.
    /// </summary>
    public enum ProxyAccountType : int
    {
        acctypeInvalid = -1,
        acctypeUser = 0,
        acctypeGroup = 1,
        acctypeUnknown = 99
    }

    /// <summary>
    /// Certificate encoding types.
    /// </summary>
    public enum CertEncodings : uint
    {
        CRYPT_ASN_ENCODING      = (0x00000001),
        CRYPT_NDR_ENCODING      = (0x00000002),
        X509_ASN_ENCODING       = (0x00000001),
        X509_NDR_ENCODING       = (0x00000002),
        PKCS_7_ASN_ENCODING     = (0x00010000),
        PKCS_7_NDR_ENCODING     = (0x00020000),
    }

    public enum CertErrorAction : int
    {
        certReject = 0,
        certAcceptCertWithError = 1,
        certAcceptAny = 2
    }

    #endregion

    #region Interfaces

    /// <summary>
    /// Retrieved user account information.
    /// </summary>
    public interface ProxyUserAccount
    {
        /// <summary>
        /// Type of account.
        /// </summary>
        ProxyAccountType accountType { get; set; }
        /// <summary>
        /// SAM (short) account name.
        /// </summary>
        string samAccountName { get; set; }
        /// <summary>
        /// Universal Principal name.
        /// </summary>
        string upnAccountName { get; set; }
        /// <summary>
        /// Unique account ID.
        /// </summary>
        string ID { get; set; }
        /// <summary>
        /// Account display name.
        /// </summary>
        string displayName { get; set; }
        /// <summary>
        /// Email address of account.
        /// </summary>
        string emailAddress { get; set; }
    }

    #endregion
}
