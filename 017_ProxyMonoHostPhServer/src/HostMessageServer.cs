using Com.ElreBex.Client;
using Com.ElreBex.Config;
using Com.ElreBex.ConnectMgr;
using Com.ElreBex.Host;
using Com.ElreBex.Log;
using Com.ElreBex.NetClient;
using Com.ElreBex.NetSessionMgr;
using Com.ElreBex.PlatformInfo;
using Com.ElreBex.ProcessMgr;
using Com.ElreBex.Settings;
using Com.ElreBex.Utility;
using Proxy.Mono.Transport.MsgServer;
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Com.ElreBex.Com;
namespace Proxy.Mono.Host.PhServer
{
    public sealed class HostMessageServer : MessageServer
    {
        public Guid ID {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set {
                _nsm.AppHostID = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PopulateMembersFromNetSessionMgr()
        {
            if (_nsm == null)
            {
                _nsm = NetSessionMgr.AppInstance;
            }
            (_nsm as NetSessionMgr).AppName = _nsm.AppName;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        sealed protected override void CloseData(int closeReason)
        {
            var nsm = _nsm as NetSessionMgr;
            if (nsm != null)
            {
                nsm.HostSvrConnStatus = false;
            }
            if (!nsm.ShutdownComplete)
            {
                SignalHostProcessManager(HostProcessMgr.HostProcessState.RdpError, closeReason);
            }
            nsm.ShutdownComplete = true;
        }

        #region ------------------------public APIs---------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAppName(string appName)
        {
            PopulateMembersFromNetSessionMgr();
            var nsm = _nsm as NetSessionMgr;
            nsm.SetAppName(appName);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MarkAsGWSControlConnection()
        {
            var nsm = _nsm as NetSessionMgr;
            nsm.MarkAsGWSControlConnection();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MarkHostStatusProcessComplete(bool status, int spid, int CID)
        {
            var nsm = _nsm as NetSessionMgr;
            if (nsm != null)
            {
                nsm.HostSvrConnStatus = status;
            }
            SignalHostProcessManager(HostProcessMgr.HostProcessState.Ended, status ? 1 : (int)EventLogType.RdpEndedError, spid, CID);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReEvaluateSecurityModel()
        {
            var nsm = _nsm as NetSessionMgr;
            nsm.ReEvaluateSecurityModel();
        }
        #endregion
    }
}
