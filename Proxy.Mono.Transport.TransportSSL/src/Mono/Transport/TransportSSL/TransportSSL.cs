/*
 * Opens a TCP connection to a host and authenticates it as a TLS client, exposing the resulting
 * SslStream as the transport's stream. Initialize stores the protocol set in a static property and
 * registers TransportSSLFactory with TransportManager for the SSL protocol. OpenAsync resolves the
 * host, connects with a 15 second limit, and wraps the socket in an SslStream. The SslStream's
 * validation callback records certificate problems in LastCertError. Failures are converted into
 * PrxNetClientException, BadProtocolTargetException or certificate and authentication exceptions.
 * A lock guards the closing flag and the stream fields, and once Close has run, OpenAsync,
 * GetStream and Connected throw TransportClosedException.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System;
using System.IO;
using System.Linq;

using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxSecSSL;

using Proxy.Mono.Transport.PrxNetClient;

using static Proxy.Mono.Utility.PrxLog.Logger;
using static Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef;
using System.Diagnostics;

namespace Proxy.Mono.Transport.TransportSSL
{
  public class TransportSSL : ITransport
  {
    /// <summary>
    /// UseSslProtocols is static and shared by every instance, so the value given here applies to
    /// all later handshakes.
    /// </summary>
    static public void Initialize(SslProtocols sslProtocols = SslProtocols.Tls12)
    {
      UseSslProtocols = sslProtocols;
      TransportSSLFactory factory = new TransportSSLFactory();
      TransportManager.Instance.RegisterTransportFactory(TransportProtocols.SSL, factory);
    }
    
    static public SslProtocols UseSslProtocols { get; set; }

    private string           HostName;
    private readonly object  thisLock = new object();

    /// <summary>
    /// Caller-supplied action for certificate errors, handed to the validator on each callback.
    /// </summary>
    private ProxyCertError   CertErrorWithAction;
    /// <summary>
    /// Set by ValidateRemoteCertificate when the validator reports an SslException; it is cleared
    /// at the start of every callback.
    /// </summary>
    private ProxyCertError   LastCertError;

    private TcpClient        tcpClient;
    private SslStream        sslStream;
    private bool             closing;

    public TransportSSL()
    {
      Log.WriteInfo(DBG.TRANSPORT, "TransportSSL Created"); 

      // DualMode lets the IPv6 socket also reach IPv4 addresses, so whichever family DNS returns
      // can be used.
      tcpClient = new TcpClient(AddressFamily.InterNetworkV6);
      tcpClient.Client.DualMode = true;
    }

    /// <summary>
    /// Disposes the SslStream before the TcpClient it wraps; later calls do nothing.
    /// </summary>
    public void Dispose()
    {
      if (!IsDisposed)
      {
        if (sslStream != null)
          sslStream.Dispose();
        tcpClient.Dispose();

        IsDisposed = true;
      }
    }
 
    public bool IsDisposed { get; private set; }

    /// <summary>
    /// HostName and CertErrorWithAction are stored before the handshake because the validation
    /// callback reads them. Errors from DNS, connect and the handshake are mapped by the catch
    /// blocks below. Certificate rejections keep their own exception types.
    /// </summary>
    public async Task<TransportConnectionAttributes> OpenAsync(TransportProtocols protocol,
                                                               string address,
                                                               int port,
                                                               ProxyCertError certError,
                                                               IProgress<ProgressState> onProgress = null,
                                                               CancellationToken cancellationToken = default)
    {
      if (IsDisposed) throw new ObjectDisposedException("TransportSSL");

      TcpClient _tcpClient;
      lock (thisLock)
      {
        // The client is copied under the lock so that the slow DNS and connect calls run outside
        // it.
        if (closing) throw new TransportClosedException();
        _tcpClient = tcpClient;
      }

      Log.WriteInfo(DBG.TRANSPORT, "Open(Protocol: {0}, Address: {1}, Port: {2})", protocol, address, port);
      HostName = address;
      CertErrorWithAction = certError;
      if (protocol != TransportProtocols.SSL)
        throw new ArgumentException(string.Format("Wrong protocol: expecting SSL got {0}.", protocol));

      try
      {
        IPAddress[] addresses = await Dns.GetHostAddressesAsync(address);
        // ConnectAsync tries the resolved addresses, and the TimeoutAfter extension bounds the
        // wait to 15 seconds.
        await _tcpClient.ConnectAsync(addresses, port).TimeoutAfter(TimeSpan.FromSeconds (15));
        if (!_tcpClient.Connected)
        {
          Log.WriteError(DBG.TRANSPORT, "OpenAsync Failed to connect.");
          throw new PrxNetClientException("Failed to connect.", recoverable:true);
        }

        SslStream auth = null;
        lock (thisLock)
        {
          // Published under the lock so that GetStream and Close see it. The inner network stream
          // is left open when the SslStream closes, which is why Close closes both.
          sslStream = new SslStream(_tcpClient.GetStream(), true, ValidateRemoteCertificate);
          auth = sslStream;
        }

        try
        {
          // The address string is the host name the server certificate is checked against; no
          // client certificates are offered and revocation is not checked.
          await auth.AuthenticateAsClientAsync(address, null, UseSslProtocols, false);
        }
        catch (IOException ex)
        {
          Log.WriteError(DBG.TRANSPORT, "OpenAsync caught System.IO.IOException exception in SslStream.AuthenticateAsClientAsync: {0}", ex.Message);

          if (LastCertError != null)
            throw new UntrustedCertificateException(LastCertError);
          throw new FailedSSLAuthentication();
        }
        catch (System.Security.Authentication.AuthenticationException ex)
        {
          Log.WriteError(DBG.TRANSPORT, "OpenAsync caught System.Security.Authentication.AuthenticationException exception in SslStream.AuthenticateAsClientAsync: {0}", ex.Message);

          if (LastCertError != null)
            throw new UntrustedCertificateException(LastCertError);
          throw new FailedSSLAuthentication();
        }
        catch (Exception ex)
        {
          Log.WriteError(DBG.TRANSPORT, "OpenAsync caught generic exception in SslStream.AuthenticateAsClientAsync: {0}", ex.Message);

          if (LastCertError != null)
            throw new UntrustedCertificateException(LastCertError);

          // Other exceptions keep their type and reach the outer handlers, where most are wrapped
          // as a recoverable PrxNetClientException.
          throw;
        }

        PeerConnection peerData = ExtractPeerData(_tcpClient);

        Log.WriteInfo(DBG.TRANSPORT, "OpenAsync Sucessfully connected to: {0}", peerData.Address.ToString());

        // LastCertError is non-null here only when the validator accepted a certificate while
        // still reporting an SslException, so the caller can see what was accepted.
        TransportConnectionAttributes TransAttrb = new TransportConnectionAttributes(peerData, LastCertError);
        return TransAttrb;
      }
      catch (ArgumentException ex)
      {
        // An invalid host name from DNS or an out-of-range port from ConnectAsync ends here.
        Log.WriteError(DBG.TRANSPORT, "OpenAsync caught ArgumentException on TcpClient.ConnectAsync: {0}", ex.Message);
        throw new BadProtocolTargetException();
      }
      catch (SocketException ex)
      {
        Log.WriteError(DBG.TRANSPORT, "OpenAsync caught SocketException on TcpClient.ConnectAsync: {0}", ex.Message);
        throw new PrxNetClientException(ex.Message, ConvertSocketErrorToHRESULT(ex.SocketErrorCode), recoverable:true);
      }
      catch (UntrustedCertificateException)
      {
        // Certificate and authentication failures from the inner handler pass through unwrapped
        // instead of reaching the generic handler below.
        throw;
      }
      catch (FailedSSLAuthentication)
      {
        throw;
      }
      catch (Exception ex)
      {
        Log.WriteError(DBG.TRANSPORT, "OpenAsync caught Exception on TcpClient.ConnectAsync: {0}", ex.Message);
        // Everything else is reported as recoverable, including the not-connected case above,
        // which is rewrapped with the same message.
        throw new PrxNetClientException(ex.Message, recoverable:true);
      }
    }

    /// <summary>
    /// A second call throws TransportClosedException. The SslStream is closed first, then the
    /// network stream and the TcpClient, because the SslStream left its inner stream open. Errors
    /// during closing are logged and not rethrown.
    /// </summary>
    public void Close(bool terminate = false)
    {
      if (IsDisposed) throw new ObjectDisposedException("TransportSSL");

      TcpClient _tcpClient = null;
      SslStream _sslStream = null;
      lock (thisLock)
      {
        if (closing)
          throw new TransportClosedException();
        closing = true;
        _tcpClient = tcpClient;
        _sslStream = sslStream;
      }

      try
      {
        if (_sslStream != null)
        {
          _sslStream.Close();
        }
        if (_tcpClient != null)
        {
          // TcpClient.GetStream throws on a socket that is not connected, hence the Connected
          // check first.
          if (_tcpClient.Connected && _tcpClient.GetStream() != null)
          {
            _tcpClient.GetStream().Close();
          }
          _tcpClient.Close();
        }
      }
      catch (Exception ex)
      {
        Log.WriteError(DBG.TRANSPORT, "Close caught Exception: {0}", ex.Message);
      }
    }

    public Stream GetStream()
    {
      if (IsDisposed) throw new ObjectDisposedException("TransportSSL");

      lock (thisLock)
      {
        if (closing)
          throw new TransportClosedException();
        // Null until OpenAsync has created the SslStream.
        return sslStream;
      }
    }

    public bool AllowUntrustedCertificate { get; set; }

    public TransportProtocols TransportProtocol
    {
      get
      {
        return TransportProtocols.SSL;
      }
    }

    public bool Connected
    {
      get
      {
        if (IsDisposed) throw new ObjectDisposedException("TransportSSL");

        lock (thisLock)
        {
          if (closing)
            throw new TransportClosedException();
        }

        return tcpClient.Connected;
      }
    }

    public bool NeedFlush
    {
      get { return false; }
    }
    public bool FlushAfterEveryWrite { get; set; }

    public bool TrustedSSLCertificate { get; set; }

    public string SecurityLevelString
    {
      get
      {
        return SSLSecurityProperties.GetSecurityLevelString(sslStream);
      }
    }

    /// <summary>
    /// Unlike the upgrade provider, this passes AllowUntrustedCertificate to the validator, so a
    /// caller can accept an untrusted certificate. In that case certOK is true while sslEx still
    /// carries the policy error, and both are logged as info rather than error. Returning false
    /// makes the handshake fail.
    /// </summary>
    private bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      LastCertError = null;
      SSLCertificateValidation certVal = new SSLCertificateValidation(this.AllowUntrustedCertificate, CertErrorWithAction, HostName);
      SslException sslEx;

      bool certOK = certVal.ValidateRemoteCertificate(certificate, chain, sslPolicyErrors, out sslEx);
      if (certOK)
        Log.WriteInfo(0x1100UL, "ValidateRemoteCertificate Got called with Error: {0}, Certificate Subject: {1}", sslPolicyErrors, certificate.Subject);
      else
        Log.WriteError(0x1100UL, "ValidateRemoteCertificate Got called with Error: {0}, Certificate Subject: {1}", sslPolicyErrors, certificate.Subject);

      if (sslEx != null)
      {
        if (certOK)
          Log.WriteInfo(0x1100UL, "ValidateRemoteCertificate Got Policy Error from Validation: {0}", sslEx.PolicyError);
        else
          Log.WriteError(0x1100UL, "ValidateRemoteCertificate Got Policy Error from Validation: {0}", sslEx.PolicyError);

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

        // For example, if the validator accepts but reports RemoteCertificateNameMismatch, this
        // becomes false while the connection still proceeds.
        TrustedSSLCertificate = certOK && sslEx.PolicyError == SslPolicyErrors.None;
      }

      if (!certOK)
      {
        Log.WriteError(DBG.TRANSPORT, "ValidateRemoteCertificate Certificate: {0} is not valid.", certificate.Subject);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Maps socket error codes to fixed HRESULT values. Six network and timeout codes share one
    /// value. HostNotFound shares its value with TryAgain and NoData. Every other code falls to the
    /// default value.
    /// </summary>
    public static int ConvertSocketErrorToHRESULT(SocketError socketErrorCode)
    {
      switch (socketErrorCode)
      {
        case SocketError.AddressAlreadyInUse: return unchecked((int)0xC004C04E);
        case SocketError.ConnectionRefused:   return unchecked((int)0xC004C04D);
        case SocketError.HostNotFound:        return unchecked((int)0xC004C050);
        case SocketError.NetworkDown:
        case SocketError.NetworkUnreachable:
        case SocketError.TimedOut:
        case SocketError.HostDown:
        case SocketError.HostUnreachable:
        case SocketError.SystemNotReady:      return unchecked((int)0xC004C001);
        case SocketError.TryAgain:
        case SocketError.NoData:              return unchecked((int)0xC004C050);
        default: return unchecked((int)0x80004005);
      }
    }

    /// <summary>
    /// Reads the socket's remote endpoint; when it is not an IPEndPoint the result is the name
    /// "unknown" with port 0. The protocol reported is TCP, not SSL.
    /// </summary>
    public static PeerConnection ExtractPeerData(TcpClient client)
    {
      string address = "unknown";
      int port = 0;

      IPEndPoint endPoint = client.Client.RemoteEndPoint as IPEndPoint;
      if (endPoint != null)
      {
        port = endPoint.Port;
        address = endPoint.Address.ToString();
      }

      return new PeerConnection()
      {
        Protocol = TransportProtocols.TCP,
        Address  = new PeerAddress()
        {
          Name = address,
          Port = port
        }
      };
    }

    /// <summary>
    /// Created on first use and bound to this instance.
    /// </summary>
    private InstanceLogger Log { get { if (instanceLogger == null) instanceLogger = new InstanceLogger(Debug.Log, this); return instanceLogger; } }
    private InstanceLogger instanceLogger = null;
  }
}
