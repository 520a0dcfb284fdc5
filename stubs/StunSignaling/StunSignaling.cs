// Stand-in for the STUN signaling library (ElreBex.Shared.Transport.StunSignaling) to which
// TransportManager.RegisterTransportFactory hands every transport factory, wrapped, so that tunneled
// streams can use the same transports. That library is outside this code and can't be had: this
// keeps the wrapped factories by protocol, and the wrapper creates transports through the factory it wraps.
using System.Collections.Generic;
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public interface IStunTransportFactory : ITransportFactory
    {
    }

    public sealed class StunWrapperTransportFactory : IStunTransportFactory
    {
        private readonly ITransportFactory wrapped;

        public StunWrapperTransportFactory(ITransportFactory factory)
        {
            wrapped = factory;
        }

        public ITransport Create(TransportProtocols transportProtocol)
        {
            return wrapped.Create(transportProtocol);
        }
    }
}

namespace ElreBex.Shared.Transport.StunSignaling
{
    public sealed class StunWrapperTransportManager
    {
        public static readonly StunWrapperTransportManager Instance = new StunWrapperTransportManager();

        private readonly Dictionary<TransportProtocols, IStunTransportFactory> factories = new Dictionary<TransportProtocols, IStunTransportFactory>();

        public void RegisterTunneledStreamingTransportFactory(TransportProtocols protocol, IStunTransportFactory factory)
        {
            lock (factories)
                factories[protocol] = factory;
        }
    }
}
