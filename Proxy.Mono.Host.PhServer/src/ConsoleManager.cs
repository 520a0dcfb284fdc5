using Proxy.Mono.Host.PhSettings;

namespace Proxy.Mono.Host.PhServer
{
    /// <summary>
    /// The host's status consoles. This app has no console process of its own: its front end
    /// listens to Status.StatusChanged, so that is where the consoles are told.
    /// </summary>
    public sealed class ConsoleManager
    {
        private static readonly ConsoleManager instance = new ConsoleManager();

        public static ConsoleManager Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// The status reporting state changed.
        /// </summary>
        public void onStatusChanged()
        {
            Status.Instance.NotifyStatusChanged(StatusID.DID_CMN_IHT9_STATUSREPORTINGSTATE);
        }
    }
}
