namespace Proxy.Mono.Host.PhServer
{
    using System;
    using System.Runtime.CompilerServices;

    public sealed class HostMessageServer : global::Proxy.Mono.Transport.MsgServer.MessageServer
    {
        public Guid ID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PopulateMembersFromNetSessionMgr()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override sealed void CloseData(int sock)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAppName(string appName)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MarkAsGWSControlConnection()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MarkHostStatusProcessComplete(bool complete, int epoch, int epoch2)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReEvaluateSecurityModel()
        {
        }
    }
}
