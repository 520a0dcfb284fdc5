/*
 * Wraps an existing stream in an SslStream and authenticates it as a TLS client, so a plain
 * connection can be upgraded in place. Initialize stores the protocol set in a static property
 * that every instance reads, and registers a factory with TransportManager, which creates one
 * provider per upgrade. TlsUpgradeAsClient creates the SslStream under a lock. The certificate
 * callback records any reported policy error in LastCertError, and the catch blocks turn that into
 * UntrustedCertificateException. Close and Dispose share the IsClosing flag so the SslStream is
 * closed at most once, and each instance upgrades only one stream.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Threading.Tasks;

using Proxy;

using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxSecSSL;
using Proxy.Mono.Transport.PrxNetClient;
using static Proxy.Mono.Utility.PrxLog.Logger;
using static Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef;
using Logger = Proxy.Mono.Utility.PrxLog.Logger;

namespace Proxy.Mono.Transport.TransportSSL
{
  public class TlsUpgradeProvider : ITlsUpgradeProvider
  {
    /// <summary>
    /// Must run before upgrades are requested. UseSslProtocols is static, so a later call changes
    /// the protocols for every instance.
    /// </summary>
    static public void Initialize(SslProtocols sslProtocols = SslProtocols.Tls12)
    {
      UseSslProtocols = sslProtocols;
      TlsUpgradeProviderFactory protoFactory = new TlsUpgradeProviderFactory();
      TransportManager.Instance.RegisterTlsUpgradeProviderFactory(protoFactory);
    }

    private readonly object thisLock = new object();

    public static SslProtocols UseSslProtocols { get; set; }

    public bool IsDisposed { get; private set; }
    public void Dispose()
    {
      if (IsDisposed) return;
      IsDisposed = true;

      bool closing = false;
      SslStream disposeStream = null;
      lock (thisLock)
      {
        // closing is true only when Close has not run yet; otherwise Close already closed the
        // stream and it is only disposed here. Clearing UpgradedSslStream and setting IsClosing
        // makes a later TlsUpgradeAsClient throw.
        closing = !IsClosing;
        IsClosing = true;
        disposeStream = UpgradedSslStream;
        UpgradedSslStream = null;
      }

      if (disposeStream != null)
      {
        if (closing)
          disposeStream.Close();
        disposeStream.Dispose();
      }
    }

    /// <summary>
    /// Cleared at the start of each validation callback and set only when the validator reports an
    /// SslException; the catch blocks use it to tell a certificate rejection from another handshake
    /// failure.
    /// </summary>
    private ProxyCertError LastCertError;

    /// <summary>
    /// Holds the target host and the certificate-error action read by the validation callback, so
    /// it must be assigned before the handshake starts.
    /// </summary>
    TLSUpgradeParams CurrentUpgradeParams;

    private InstanceLogger instanceLogger;

    public async Task<Stream> TlsUpgradeAsClient(Stream internalStream, TLSUpgradeParams upgradeParams)
    {
      if (IsDisposed) throw new ObjectDisposedException("TlsUpgradeProvider");

      lock (thisLock)
      {
        // One upgrade per instance: a second call, or a call after Close or Dispose, throws.
        if (UpgradedSslStream != null || IsClosing)
          throw new InvalidOperationException("This instance of TlsUpgradeProvider already did upgrade or closing.");
        // leaveInnerStreamOpen is true, so closing or disposing the SslStream leaves
        // internalStream to its owner.
        UpgradedSslStream = new SslStream(internalStream, true, ValidateRemoteCertificate);
      }
      // Reset before the handshake because the callback assigns it only when validation returns an
      // SslException.
      TrustedSSLCertificate = false;
      CurrentUpgradeParams = upgradeParams;
      try
      {
        // No client certificates are offered (null) and certificate revocation is not checked
        // (false).
        await UpgradedSslStream.AuthenticateAsClientAsync(CurrentUpgradeParams.TargetHost, null, UseSslProtocols, false);

        return UpgradedSslStream;
      }
      catch (IOException ex)
      {
        Log.WriteError(DBG.TRANSPORT, "TlsUpgradeAsClient caught System.IO.IOException exception in SslStream.AuthenticateAsClientAsync: {0}", ex.Message);

        // A certificate rejected by the callback is reported as such rather than as a generic
        // authentication failure.
        if (LastCertError != null)
          throw new UntrustedCertificateException(LastCertError);
        throw new FailedSSLAuthentication();
      }
      catch (System.Security.Authentication.AuthenticationException ex)
      {
        Log.WriteError(DBG.TRANSPORT, "TlsUpgradeAsClient caught System.Security.Authentication.AuthenticationException exception in SslStream.AuthenticateAsClientAsync: {0}", ex.Message);

        if (LastCertError != null)
          throw new UntrustedCertificateException(LastCertError);
        throw new FailedSSLAuthentication();
      }
      catch (Exception ex)
      {
        Log.WriteError(DBG.TRANSPORT, "TlsUpgradeAsClient caught generic exception in SslStream.AuthenticateAsClientAsync: {0}", ex.Message);

        if (LastCertError != null)
          throw new UntrustedCertificateException(LastCertError);

        // IsSubclassOf is false for PrxNetClientException itself, so only derived types become
        // FailedSSLAuthentication; anything else is rethrown unchanged.
        if (ex.GetType().IsSubclassOf(typeof(PrxNetClientException)))
          throw new FailedSSLAuthentication();

        throw;
      }
    }

    public void Close()
    {
      if (IsDisposed) throw new ObjectDisposedException("TlsUpgradeProvider");

      SslStream closeStream = null;
      lock (thisLock)
      {
        // Later calls return quietly; the stream stays in UpgradedSslStream so Dispose can still
        // dispose it.
        if (IsClosing) return;

        IsClosing = true;
        closeStream = UpgradedSslStream;
      }
      if (closeStream != null)
        closeStream.Close();
    }

    public bool TrustedSSLCertificate { get; set; }

    /// <summary>
    /// Delegates the decision to SSLCertificateValidation, built with false and the current upgrade
    /// parameters. When it reports an SslException, the certificate is exported as DER bytes with
    /// its subject, hash and validity dates and stored as a rejected ProxyCertError. Returning
    /// false makes SslStream fail the handshake.
    /// </summary>
    private bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      Log.WriteInfo(0x1100UL, "ValidateRemoteCertificate Got called with Error: {0}, Certificate Subject: {1}", sslPolicyErrors, certificate.Subject);

      LastCertError = null;
      SSLCertificateValidation certVal = new SSLCertificateValidation(false, CurrentUpgradeParams.CertErrorWithAction, CurrentUpgradeParams.TargetHost);
      SslException sslEx;

      bool certOK = certVal.ValidateRemoteCertificate(certificate, chain, sslPolicyErrors, out sslEx);
      if (sslEx != null)
      {
        X509Certificate2 cert = new X509Certificate2(sslEx.Certificate);

        ProxyEncodedCert proxyCert = new ProxyEncodedCert();
        proxyCert.Data = cert.Export(X509ContentType.Cert);
        proxyCert.Encoding = (uint)ProxyEncodedCert.Format.X509_ASN_ENCODING;
        proxyCert.Name = cert.SubjectName.Name;
        proxyCert.Thumbprint = cert.GetCertHash();
        proxyCert.NotBefore = cert.NotBefore;
        proxyCert.NotAfter = cert.NotAfter;

        LastCertError = new ProxyCertError();
        LastCertError.Cert = proxyCert;
        LastCertError.Action = CertErrorAction.certReject;
        LastCertError.Error = SslException.SslPolicyErrorsToHRESULT(sslEx.PolicyError);

        // True only when the validator accepted and reported no policy error; with no SslException
        // the flag keeps the false set before the handshake.
        TrustedSSLCertificate = certOK && sslEx.PolicyError == SslPolicyErrors.None;
      }

      if (!certOK)
      {
        Log.WriteError(DBG.TRANSPORT, "ValidateRemoteCertificate Certificate: {0} is not valid.", certificate.Subject);
        return false;
      }
      return true;
    }

    SslStream UpgradedSslStream { get; set; }
    bool IsClosing { get; set; }

    /// <summary>
    /// Created on first use and bound to this instance.
    /// </summary>
    private InstanceLogger Log { get { if (instanceLogger == null) instanceLogger = new InstanceLogger(Debug.Log, this); return instanceLogger; } }
  }
}
