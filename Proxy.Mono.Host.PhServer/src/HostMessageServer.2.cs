namespace Proxy.Mono.Host.PhServer
{
    using System;
    using System.Runtime.CompilerServices;

    using Proxy.Mono.Transport.MsgServer;

    public sealed class HostMessageServer : MessageServer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PopulateMembersFromNetSessionMgr()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected sealed override void CloseData(int stage)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAppName(string name)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MarkAsGWSControlConnection()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MarkHostStatusProcessComplete(bool restartSessionMgr, int new8xUserCount, int new8xLockedCount)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReEvaluateSecurityModel()
        {
        }

        public Guid ID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
            }
        }
    }
}
