using System;
using System.Runtime.CompilerServices;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public sealed class DisconnectedEventArgs : EventArgs
    {
        int _hr;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DisconnectedEventArgs(int hr)
        {
            this._hr = hr;
        }
        public int HResult
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._hr; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this._hr = value; }
        }
    }
}
