/*
 * Keeps a registry that maps each transport protocol to a factory for transports and one for
 * listeners, plus at most one TLS upgrade provider factory. Factories must be registered before
 * the matching Create call, and registering again for the same protocol replaces the earlier
 * entry. Registering a transport factory also passes a wrapped copy of it to the shared
 * StunWrapperTransportManager registry.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;


namespace Proxy.Mono.Transport.PrxNetClient
{
    public sealed class TransportManager
    {
        /// <summary>
        /// Shared instance, although the public constructor still lets callers build separate
        /// registries.
        /// </summary>
        public static TransportManager Instance = new TransportManager();

        Dictionary<TransportProtocols, ITransportFactory> registeredTransports = new Dictionary<TransportProtocols, ITransportFactory>();
        Dictionary<TransportProtocols, ITransportListenerFactory> registeredTransportListeners = new Dictionary<TransportProtocols, ITransportListenerFactory>();
        ITlsUpgradeProviderFactory TlsUpgradeProviderFactory;

        public TransportManager()
        {

        }

        public void RegisterTransportFactory(TransportProtocols protocol, ITransportFactory factory)
        {
            // The unwrapped factory is what CreateTransport uses later; only the external registry
            // gets the wrapped one.
            registeredTransports[protocol] = factory;

            factory = new StunWrapperTransportFactory(factory);

            // This relies on StunWrapperTransportFactory implementing IStunTransportFactory; if it
            // does not, the cast throws after the local registration has already been stored.
            IStunTransportFactory stunTransportFactory = (IStunTransportFactory)factory;

            ElreBex.Shared.Transport.StunSignaling.StunWrapperTransportManager.Instance.RegisterTunneledStreamingTransportFactory(
                protocol, stunTransportFactory);
        }

        public void RegisterTlsUpgradeProviderFactory(ITlsUpgradeProviderFactory tlsUpgradeProviderFactory)
        {
            TlsUpgradeProviderFactory = tlsUpgradeProviderFactory;
        }

        public void RegisterTransportListenerFactory(TransportProtocols protocol, ITransportListenerFactory factory)
        {
            registeredTransportListeners[protocol] = factory;
        }

        public ITransport CreateTransport(TransportProtocols protocol)
        {
            ITransportFactory factory;
            // An unregistered protocol throws BadProtocolTargetException instead of returning
            // null.
            if (!registeredTransports.TryGetValue(protocol, out factory))
                throw new BadProtocolTargetException();
            return factory.Create(protocol);
        }

        public ITransportListener CreateTransportListener(TransportProtocols protocol)
        {
            ITransportListenerFactory factory;
            if (!registeredTransportListeners.TryGetValue(protocol, out factory))
                throw new BadProtocolTargetException();
            return factory.Create(protocol);
        }

        public ITlsUpgradeProvider CreateTlsUpgradeProvider()
        {
            // Returns null while no TLS upgrade provider factory has been registered.
            return TlsUpgradeProviderFactory?.Create();
        }



    } //TransportManager
}
