//
// Name: TransportTCP.cs
//
// Summary: TCP Transport client.
// 

using System;
using System.IO;
using System.Net;
using Proxy.Mono.Transport.TransportTCP;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;
using System.Net.Sockets;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy
{
    /// <summary>
    /// Shared logger for this assembly's TCP transport. Each TransportListenerTCP and TransportTCP
    /// wraps it in its own InstanceLogger.
    /// </summary>
    static class Debug
    {
        /// <summary>
        /// Static field created once per process. All instance loggers in this file write through
        /// this same Logger.
        /// </summary>
        public static Logger Log = new Logger("PrxTransportTCP");
    }
}

namespace Proxy.Mono.Transport.TransportTCP
{
    /// <summary>
    /// TransportListenerTCP.Initialize hands this factory to TransportManager. It builds a new
    /// listener only for TCP and returns null for any other protocol, so callers must handle null.
    /// </summary>
    public class TransportTCPListenerFactory : ITransportListenerFactory
    {
        public ITransportListener Create(TransportProtocols Protocol)
        {
            return Protocol == TransportProtocols.TCP ? new TransportListenerTCP() : null;
        }
    }

    /// <summary>
    /// Accepts incoming TCP connections on one dual-stack socket and wraps each in a TransportTCP.
    /// A non-null tcpListener means the listener has been started. thisLock guards tcpListener and
    /// listenerPort, while the slow socket calls run outside the lock on a local copy.
    /// </summary>
    public class TransportListenerTCP : ITransportListener
    {
        TcpListener tcpListener = null;
        int listenerPort = 0;

        /// <summary>
        /// Created lazily on first use, which is the constructor's first log call.
        /// </summary>
        private InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null) {
                    instanceLogger = new InstanceLogger(Debug.Log, this);
                }
                return instanceLogger;
            }
        }
        
        InstanceLogger instanceLogger = null;

        /// <summary>
        /// Registers the factory for the TCP protocol. TransportManager can create TCP listeners
        /// only after this has run.
        /// </summary>
        public static void Initialize()
        {
            TransportTCPListenerFactory transportTCPFactory = new TransportTCPListenerFactory();
            TransportManager.Instance.RegisterTransportListenerFactory(TransportProtocols.TCP, transportTCPFactory);
        }

        private Object thisLock = new Object();

        public TransportListenerTCP()
        {
            Log.WriteInfo((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "TransportListenerTCP() Created");
        }

        /// <summary>
        /// Returns the port actually bound and also stores it in Port. Passing -1 or 0 lets the OS
        /// choose an ephemeral port. A second Start while running returns the existing port without
        /// rebinding, even if a different port was requested.
        /// </summary>
        public int Start(int port)
        {
            Log.WriteInfo((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "Start Starting TCP Listener on port: {0}", port);

            TcpListener tmpTcpListener = null;
            // The field is claimed under the lock, so a concurrent Start sees the listener as
            // running. Binding then happens outside the lock on the local copy.
            lock (thisLock) {
                
                if (tcpListener != null) {
                    Log.WriteWarning((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "Start TCP Listener is already running on port: {0}", Port);
                    return Port;
                }

                // IPv6Any together with IPv6Only=false below lets one socket accept both IPv6 and
                // IPv4 clients. IPv4 peers then appear as IPv4-mapped IPv6 addresses, which
                // GetPeerNameFromAddress trims.
                tcpListener = new TcpListener(IPAddress.IPv6Any, port == -1 ? 0 : port);
                tmpTcpListener = tcpListener;
            }

            try {
                // Must be set before Start binds the socket, because the option can only be
                // changed on an unbound socket.
                tmpTcpListener.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
                tmpTcpListener.Start();

                // Read back from LocalEndpoint because the requested port may have been 0.
                Port = ((IPEndPoint)tmpTcpListener.LocalEndpoint).Port;

                Log.WriteInfo((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "Start Started TCP Listener on port: {0}", Port);
                return Port;
            } catch (Exception e) {
                Log.WriteError((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "Start Failed to start TCP Listener on port: {0}", port);
                Log.WriteException((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, e);
                // Stop clears tcpListener so a later Start can try again. The failure reaches the
                // caller as a PrxNetClientException carrying the original message.
                Stop();
                throw new PrxNetClientException(e.Message, true);
            }
        }

        /// <summary>
        /// Calling Stop when nothing is running only logs a warning. The field is cleared under the
        /// lock first, so Listening and new AcceptAsync calls see the listener as stopped before
        /// the socket itself is stopped. Errors are logged and swallowed. Port keeps its last
        /// value.
        /// </summary>
        public void Stop()
        {
            Log.WriteInfo((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "Stop Stopping TCP Listener on port: {0}", Port);

            TcpListener tmpTcpListener = null;
            lock (thisLock) {
                
                if (tcpListener == null) {
                    Log.WriteWarning((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "Stop TCP Listener is not running");
                    return;
                }

                tmpTcpListener = tcpListener;
                tcpListener = null;
            }

            try {
                // IsBound is false when Start failed before binding, for example when Start's
                // catch block calls Stop.
                if (tmpTcpListener.Server.IsBound) {
                    tmpTcpListener.Stop();
                    Log.WriteInfo((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "Stop Succesfully stopped TCP Listener");
                } else {
                    Log.WriteWarning((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "Stop TCP Listener is not running");
                }
            } catch (Exception e) {
                Log.WriteError((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "Stop Failed to stop TCP Listener");
                Log.WriteException((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, e);
            }
        }

        /// <summary>
        /// Snapshots the listener under the lock and awaits outside it. Whatever the listener's
        /// accept throws, for example after a concurrent Stop, propagates to the caller.
        /// </summary>
        public async Task<NewTransportConnection> AcceptAsync()
        {
            TcpListener tmpTcpListener = null;
            lock (thisLock) {
                tmpTcpListener = tcpListener;
            }

            // Thrown when Start has not run or Stop has already cleared the listener.
            if (tmpTcpListener == null) {
                throw new TransportClosedException();
            }

            TcpClient client = await tmpTcpListener.AcceptTcpClientAsync();

            // A client that is not connected after accept is returned as null, so callers must
            // check the result for null.
            if (client == null || !client.Connected) {
                Log.WriteError((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "AcceptTcpClientCallback New client is not connected.");
                client.Close();
                return null;
            }

            string peerName = "unknown";
            int peerPort = 0;
            // If the remote endpoint is not an IPEndPoint, the peer is reported as "unknown" with
            // port 0.
            if (client.Client.RemoteEndPoint is IPEndPoint endPoint) {
                peerPort = endPoint.Port;
                peerName = GetPeerNameFromAddress(endPoint.Address);
            }
            PeerConnection connection = new PeerConnection() {
                Protocol = TransportProtocols.TCP,
                Address = new PeerAddress() {
                    Name = peerName,
                    Port = peerPort
                }   
            };
            Log.WriteInfo((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "AcceptAsync Got new client: {0}:{1}.", peerName, peerPort);

            // This constructor goes through Attach, which throws if the client is not connected.
            ITransport transport = new TransportTCP(client);

            return new NewTransportConnection(transport, connection);
        }

        /// <summary>
        /// True only between a Start that bound the socket and the next Stop.
        /// </summary>
        public bool Listening
        {
            get
            {
                lock (thisLock) {
                    return tcpListener != null && tcpListener.Server.IsBound;
                }
            }
        }

        public TransportProtocols Protocol => TransportProtocols.TCP;

        /// <summary>
        /// Locked because Start and Stop may run on different threads. It is 0 before any
        /// successful Start and still holds the last bound port after Stop.
        /// </summary>
        public int Port
        {
            get
            {
                lock(thisLock) {
                    return listenerPort;
                }
            }
            private set
            {
                lock(thisLock) {
                    listenerPort = value;
                }
            }
        }

        /// <summary>
        /// Trims the IPv4-mapped prefix for display, so "::ffff:a.b.c.d" becomes "a.b.c.d". Native
        /// IPv6 addresses and plain IPv4 addresses are returned unchanged.
        /// </summary>
        string GetPeerNameFromAddress(IPAddress addr)
        {
            string retVal = addr.ToString();

            if (addr.AddressFamily == AddressFamily.InterNetworkV6) {
                //
                // If in IPV4 format convert to IPV4 for pretty printing.
                //

                if (retVal.StartsWith("::ffff:")) {
                    retVal = retVal.Substring("::ffff:".Length);
                } 
            }

            return retVal;
        }
    }

    /// <summary>
    /// TransportTCP.Initialize registers this factory. It returns an unconnected outbound
    /// TransportTCP for TCP and null for any other protocol.
    /// </summary>
    public class TransportTcpFactory : ITransportFactory
    {
        public ITransport Create(TransportProtocols Protocol)
        {
            return Protocol == TransportProtocols.TCP ? new TransportTCP() : null;
        }
    }

    /// <summary>
    /// Wraps one TcpClient, either for an outbound connection (parameterless constructor, then
    /// OpenAsync) or for a client accepted by TransportListenerTCP (Attach). closing, guarded by
    /// thisLock, records that Close has run. After that, OpenAsync, Attach, GetStream, Connected
    /// and a second Close all throw TransportClosedException. Dispose sets IsDisposed instead,
    /// which makes those members throw ObjectDisposedException.
    /// </summary>
    public class TransportTCP : ITransport, IDisposable
    {
        TcpClient tcpClient = null;
        bool closing = false;

        private InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null) {
                    instanceLogger = new InstanceLogger(Debug.Log, this);
                }
                return instanceLogger;
            }
        }
        
        InstanceLogger instanceLogger = null;

        public static void Initialize()
        {
            TransportTcpFactory transportTcpFactory = new TransportTcpFactory();
            TransportManager.Instance.RegisterTransportFactory(TransportProtocols.TCP, transportTcpFactory);
        }
        
        private Object thisLock = new Object();

        public TransportTCP()
        {
            Log.WriteInfo((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "TransportTCP() Created");

            //
            // Force tcp socket to be IPV6 family (IPev4 and IPv6)
            //

            tcpClient = new TcpClient(AddressFamily.InterNetworkV6);
            // DualMode lets this IPv6-family socket also connect to IPv4 addresses returned by the
            // DNS lookup in OpenAsync.
            tcpClient.Client.DualMode = true;
        }

        /// <summary>
        /// No socket of its own is created on this path. The passed client becomes tcpClient
        /// through Attach, which throws if the client is null or not connected.
        /// </summary>
        public TransportTCP( TcpClient client)
        {
            Log.WriteInfo((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "TransportTCP(TcpClient: {0}) Created", client?.GetHashCode());

            Attach(client);
        }

        /// <summary>
        /// The checks run in a fixed order: disposed gives ObjectDisposedException, a null or
        /// unconnected client gives PrxNetClientException, and an already closed transport gives
        /// TransportClosedException. Only then is the field replaced, under the lock.
        /// </summary>
        public void Attach(TcpClient _tcpClient)
        {
            if (IsDisposed) {
                throw new ObjectDisposedException("TransportTCP");
            }

            Log.WriteInfo((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "Attach(TcpClient: {0}) Attached", _tcpClient?.GetHashCode());

            if (_tcpClient == null || !_tcpClient.Connected) {
                Log.WriteError((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "Attach TcpClient is not connected.");
                throw new PrxNetClientException("TcpClient is not connected.", true);
            }

            lock (thisLock) {
                if (closing) {
                    throw new TransportClosedException();
                }
                tcpClient = _tcpClient;
            }
        }

        /// <summary>
        /// Disposes the held TcpClient once; repeated calls do nothing. It does not set closing, so
        /// later calls report ObjectDisposedException rather than TransportClosedException.
        /// </summary>
        public void Dispose()
        {
            if (!IsDisposed) {
                ((IDisposable)tcpClient).Dispose();
                IsDisposed = true;
            }
        }

        public bool IsDisposed { get; private set; } = false;

        /// <summary>
        /// Resolves the address through DNS, then connects to the resolved addresses. An
        /// ArgumentException inside the try becomes BadProtocolTargetException. A SocketException
        /// becomes PrxNetClientException carrying the code from ConvertSocketErrorToHRESULT. Any
        /// other exception becomes PrxNetClientException with its message. The wrong-protocol check
        /// is outside the try, so its ArgumentException reaches the caller unwrapped.
        /// </summary>
        public async Task<TransportConnectionAttributes> OpenAsync(TransportProtocols protocol, string address, int port,
            ProxyCertError certError, IProgress<NetSessionMgrDef.ProgressState> onProgress = null, CancellationToken cancellationToken = new CancellationToken())
        {
            if (IsDisposed) {
                throw new ObjectDisposedException("TransportTCP");
            }

            TcpClient tmpTCPClient = null;

            // Reading the client under the lock keeps this check consistent with Close setting
            // closing. The connect itself runs outside the lock.
            lock (thisLock) {
                if (closing) {
                    throw new TransportClosedException();
                }
                tmpTCPClient = tcpClient;
            }

            Log.WriteInfo((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "Open(Protocol: {0}, Address: {1}, Port: {2})", protocol, address, port);

            if (protocol != TransportProtocols.TCP) {
                throw new ArgumentException($"Wrong protocol: expecting TCP got {protocol}.");
            }
            try {

                IPAddress[] ipAddresses = await Dns.GetHostAddressesAsync(address);

                // TimeoutAfter caps the connect at 15000 ms, which is 15 seconds.
                await tmpTCPClient.ConnectAsync(ipAddresses, port).TimeoutAfter(TimeSpan.FromMilliseconds(15000));

                if (!tmpTCPClient.Connected) {
                    Log.WriteError((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "OpenAsync Failed to connect.");
                    throw new PrxNetClientException("Failed to connect.", true);
                }

                // Unlike the listener path, the address here is not trimmed, so an IPv4 peer
                // reached through the DualMode socket may show in "::ffff:" form.
                PeerConnection personalityData = ExtractPeerData(tmpTCPClient);

                Log.WriteInfo((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "OpenAsync Sucessfully connected to: {0}", personalityData.Address.ToString());

                return new TransportConnectionAttributes(personalityData, null);

            } catch (ArgumentException e) {
                Log.WriteError((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "OpenAsync caught ArgumentException on TcpClient.ConnectAsync: {0}", e.Message);
                throw new BadProtocolTargetException();
            } catch (SocketException e) {
                Log.WriteError((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "OpenAsync caught SocketException on TcpClient.ConnectAsync: {0}", e.Message);
                throw new PrxNetClientException(e.Message, ConvertSocketErrorToHRESULT(e.SocketErrorCode), true);
            } catch (Exception e) {
                Log.WriteError((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "OpenAsync caught Exception on TcpClient.ConnectAsync: {0}", e.Message);
                throw new PrxNetClientException(e.Message, true);
            }
        }

        /// <summary>
        /// closing is set under the lock, so only one caller gets past this point; any later Close
        /// throws TransportClosedException. The network stream is closed before the client. Errors
        /// are logged and not rethrown.
        /// </summary>
        public void Close(bool terminate = false)
        {
            if (IsDisposed) {
                throw new ObjectDisposedException("TransportTCP");
            }

            TcpClient tmpTCPClient = null;

            lock (thisLock) {
                if (closing) {
                    throw new TransportClosedException();
                }
                closing = true;
                tmpTCPClient = tcpClient;
            }

            try {
                if (tmpTCPClient != null) {
                    if (tmpTCPClient.Connected && tmpTCPClient.GetStream() != null) {
                        tmpTCPClient.GetStream().Close();
                    }
                    tmpTCPClient.Close();
                }
            } catch (Exception e) {
                Log.WriteError((UInt64)LogDefs.LogMask.LOG_PRXTRANSPORT_TCP_MANAGEMENT, "Close caught Exception: {0}", e.Message);
            }
        }

        /// <summary>
        /// Both the closing check and the read of tcpClient happen under the lock, so Close cannot
        /// slip in between them.
        /// </summary>
        public Stream GetStream()
        {
            if (IsDisposed) {
                throw new ObjectDisposedException("TransportTCP");
            }

            lock (thisLock) {
                if (closing) {
                    throw new TransportClosedException();
                }
                return tcpClient.GetStream();
            }
        }

        public TransportProtocols TransportProtocol => TransportProtocols.TCP;

        /// <summary>
        /// Always reports true and ignores writes. This transport performs no TLS, so there is no
        /// certificate to check.
        /// </summary>
        public bool AllowUntrustedCertificate
        {
            get
            {
                return true;
            }
            set
            {}
        }

        /// <summary>
        /// Throws rather than returning false once the transport is disposed or closed.
        /// </summary>
        public bool Connected
        {
            get
            {
                if (IsDisposed) {
                    throw new ObjectDisposedException("TransportTCP");
                }

                lock (thisLock) {
                    if (closing) {
                        throw new TransportClosedException();
                    }
                }

                return tcpClient.Connected;
            }
        }

        public bool NeedFlush => false;

        public bool FlushAfterEveryWrite { get; set; } = false;

        public bool TrustedSSLCertificate { get; set; } = false;

        public string SecurityLevelString => null;

        //
        // Based on https://msdn.microsoft.com/en-us/library/system.net.sockets.socketerror.aspx with s/W/E/ and s/WSA/PROXYPC/
        //
        public static int ConvertSocketErrorToHRESULT( SocketError socketErrorCode )
        {
            // Maps a few SocketError values to fixed codes. Several unreachable or timeout
            // conditions share one code, and HostNotFound, TryAgain and NoData share another. Any
            // value not listed, for example SocketError.AccessDenied, falls to the default code.
            switch (socketErrorCode)
            {
                case SocketError.AddressAlreadyInUse:
                    return unchecked((int)0xC004C04E);
                case SocketError.HostNotFound:
                    return unchecked((int)0xC004C050);
                case SocketError.NetworkDown:
                case SocketError.NetworkUnreachable:
                case SocketError.TimedOut:
                case SocketError.HostDown:
                case SocketError.HostUnreachable:
                case SocketError.SystemNotReady:
                    return unchecked((int)0xC004C001);
                case SocketError.ConnectionRefused:
                    return unchecked((int)0xC004C04D);
                case SocketError.TryAgain:
                case SocketError.NoData:
                    return unchecked((int)0xC004C050);
                default:
                    return unchecked((int)0x80004005);
            }
        }

        //
        // Helper to extract peer connection data.
        //
        public static PeerConnection ExtractPeerData( TcpClient client )
        {
            // Used by OpenAsync after connecting. If the remote endpoint is not an IPEndPoint, the
            // peer is reported as "unknown" with port 0.
            string PeerName = "unknown";
            int PeerPort = 0;
            if (client.Client.RemoteEndPoint is IPEndPoint endpoint) {
                PeerPort = endpoint.Port;
                PeerName = endpoint.Address.ToString();
            }
            return new PeerConnection() {
                Protocol = TransportProtocols.TCP,
                Address = new PeerAddress() {
                    Name = PeerName, 
                    Port = PeerPort
                }
            };
        }
    }
}
