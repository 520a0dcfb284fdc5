/*
 * Contract for a hosted application that can be started, stopped and sent an integer error code,
 * and that raises a disconnection event whose arguments carry a Guid id.
 */
using Proxy.Mono.Transport.PrxNetClient;
using System;

namespace Proxy.Mono.Host.PhServer
{
    public interface IHostApplication
    {
        event EventHandler<AppIdEventArgs> ApplicationDisconnected;
        void Start();
        bool Stop();
        void SendError(int error);
        Guid Id { get; }
        String Application { get; }
        ClientApplication ClientApplicationInstance { get; }
    }
}
