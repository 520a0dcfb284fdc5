/*
 * Event data carrying one Guid that identifies an application; the private setter means the id is
 * fixed by the constructor.
 */
using System;

namespace Proxy.Mono.Host.PhServer
{
    public class AppIdEventArgs : EventArgs
    {
        public AppIdEventArgs(Guid id)
        {
            Id = id;
        }
        public Guid Id
        {
            get; private set;
        }
    }
}
