using System;
using System.Collections.Generic;

namespace Proxy.Mono.Host.PhServer
{
    /// <summary>
    /// How a connection is stopped.
    /// </summary>
    public enum StopAction
    {
        StopNow     // closed at once
    }

    /// <summary>
    /// The host's message servers on gateway connections (HostMessageServer adds and removes
    /// itself): found by reference or id for StatRpt, and told the status reporting progress, which
    /// the mobile front end (StatRptMobile) follows.
    /// </summary>
    public sealed class HostMessageServerManager
    {
        private static readonly HostMessageServerManager instance = new HostMessageServerManager();

        private readonly List<HostMessageServer> servers = new List<HostMessageServer>();
        private volatile bool stopping;

        public static HostMessageServerManager Instance
        {
            get
            {
                return instance;
            }
        }

        internal void Add(HostMessageServer server)
        {
            lock (servers)
                servers.Add(server);
            StatRptMobile.Report(StatRptMobile.State.Connect);
        }

        internal void Remove(HostMessageServer server)
        {
            bool connected;
            lock (servers)
            {
                servers.Remove(server);
                connected = servers.Count > 0;
            }
            if (!connected && !stopping)
                StatRptMobile.Report(StatRptMobile.State.Listen);
        }

        /// <summary>
        /// Whether a gateway's control connection is up.
        /// </summary>
        internal bool Connected
        {
            get
            {
                lock (servers)
                    return servers.Count > 0;
            }
        }

        /// <summary>
        /// The gateway control connection of a gateway config (its key is the connection's reference).
        /// </summary>
        public HostMessageServer FindControlConnectionByReference(string reference)
        {
            lock (servers)
                return servers.Find(s => s.IsGatewayControlConnection && s.CurrentConnection.Reference == reference);
        }

        /// <summary>
        /// Stops the message server of that id.
        /// </summary>
        public void StopMatchingControlConnectionsById(Guid id, StopAction action)
        {
            List<HostMessageServer> matching;
            lock (servers)
                matching = servers.FindAll(s => s.ID == id);
            foreach (HostMessageServer server in matching)
                server.Close();
        }

        /// <summary>
        /// The server starts (false) or stops (true): a connection closed while it stops is not shown as listening again.
        /// </summary>
        internal bool Stopping
        {
            set
            {
                stopping = value;
            }
        }

        /// <summary>
        /// Stops every message server (the server stops).
        /// </summary>
        internal void StopAll()
        {
            List<HostMessageServer> all;
            lock (servers)
                all = new List<HostMessageServer>(servers);
            foreach (HostMessageServer server in all)
                server.Close();
        }

        /// <summary>
        /// A step of status reporting (ReportingModuleEventCode): connecting to a gateway while
        /// none is connected is shown as waiting.
        /// </summary>
        public void onHostStatusReportProgress(int eventCode, string info)
        {
            if (eventCode == (int)ReportingModuleEventCode.connectto && !Connected)
                StatRptMobile.Report(StatRptMobile.State.Wait);
        }
    }
}
