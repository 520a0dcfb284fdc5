using System;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public sealed class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    public sealed class ConnectedEventArgs : EventArgs
    {
        public Guid? AppSpecificProcId { get; set; }
    }

    public sealed class ConnectionProgressEventArgs : EventArgs
    {
        public NetSessionMgrDef.ProgressState State { get; set; }
    }
}
