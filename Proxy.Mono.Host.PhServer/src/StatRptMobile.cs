using System;

namespace Proxy.Mono.Host.PhServer
{
    /// <summary>
    /// The mobile host's view of its reporting to the gateway, for the front end (MobileHost): Listen
    /// once the server runs, Wait while a connection to the gateway is being made, Connect while
    /// the control connection is up, Die when, with none up, the connection to the last gateway left failed (with its error),
    /// Unknown before the start and after the stop. Made on first use (HasInstance tells whether
    /// it was); the server and the message server manager report to it only then.
    /// </summary>
    public class StatRptMobile
    {
        public enum State
        {
            Unknown,
            Listen,
            Wait,
            Connect,
            Die
        }

        public class StateEventArgs : EventArgs
        {
            public StateEventArgs(State state, Exception error)
            {
                State = state;
                Error = error;
            }

            public State State { get; private set; }
            public Exception Error { get; private set; }
        }

        private static readonly object instanceLock = new object();
        private static StatRptMobile instance;

        private readonly object stateLock = new object();
        private State state = State.Unknown;

        public event EventHandler<StateEventArgs> ReportStateChanged;

        public static StatRptMobile Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                        instance = new StatRptMobile();
                    return instance;
                }
            }
        }

        public static bool HasInstance
        {
            get
            {
                lock (instanceLock)
                    return instance != null;
            }
        }

        public static void ResetInstance()
        {
            lock (instanceLock)
                instance = null;
        }

        /// <summary>
        /// Whether the host is reporting to its gateway: listening, waiting or connected.
        /// </summary>
        public bool IsActive
        {
            get
            {
                lock (stateLock)
                    return state == State.Listen || state == State.Wait || state == State.Connect;
            }
        }

        /// <summary>
        /// Raises ReportStateChanged when the state changes; a failure (Die) is raised every time.
        /// </summary>
        public void ReportState(State newState, Exception error = null)
        {
            lock (stateLock)
            {
                if (state == newState && newState != State.Die)
                    return;
                state = newState;
            }
            Debug.Log.WriteInfo("StatRptMobile: state {0}{1}", newState, error != null ? " (" + error.Message + ")" : "");
            ReportStateChanged?.Invoke(this, new StateEventArgs(newState, error));
        }

        /// <summary>
        /// Reports the state only if the mobile host made the instance.
        /// </summary>
        internal static void Report(State newState, Exception error = null)
        {
            if (HasInstance)
                Instance.ReportState(newState, error);
        }
    }
}
