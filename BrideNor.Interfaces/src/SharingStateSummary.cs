/*
 * Tracks one sharing session as a single summary: last state, last error, sharing type, derived
 * running and reverse-connection flags, and gateway details. Only SetState and SetError change the
 * state, and each call recomputes both flags. The event args hold a copy, so handlers get a
 * snapshot.
 */
using System;
namespace BrideNor.Interfaces
{
    /// <summary>
    /// Declaration order matters because SetState, ServiceCanBeStarted and ServiceCanBeStopped
    /// compare states by numeric value. Inserting or reordering members changes their results.
    /// </summary>
    public enum SharingState
    {
        None,
        Error,
        UserDidntAllowScreenSharing,
        ServiceStopped,
        ServiceStarting,
        ServiceStarted,
        ReverseConnectionConnectingToGateway,
        ReverseConnectionEstablished,
        SharingStarted,
        SharingStopped,
        ReverseConnectionClosing,
        ReverseConnectionClosed,
        ServiceStopping
    }

    public enum SharingType
    {
        None,
        ScreenSharing,
        ScreenSharingWithMicSharing,
        CameraSharing,
        CameraSharingWithMicSharing,
    }

    public class SharingStateSummary
    {
        public SharingStateSummary()
        {
            LastState = SharingState.None;
            LastError = null;
            SharingType = SharingType.None;
            ServiceRunning = false;
            ReverseConnectionEstablished = false;

            GatewayStationSpecifier = null;
            GatewayProtocol = null;
            GatewayPort = 0;
        }

        /// <summary>
        /// Copies every field, and LastError keeps the same exception reference. A null argument
        /// throws NullReferenceException.
        /// </summary>
        public SharingStateSummary(SharingStateSummary summary)
        {
            LastState = summary.LastState;
            LastError = summary.LastError;
            SharingType = summary.SharingType;
            ServiceRunning = summary.ServiceRunning;
            ReverseConnectionEstablished = summary.ReverseConnectionEstablished;

            GatewayStationSpecifier = summary.GatewayStationSpecifier;
            GatewayProtocol = summary.GatewayProtocol;
            GatewayPort = summary.GatewayPort;
        }

        /// <summary>
        /// Clears both flags but keeps SharingType and the gateway details.
        /// </summary>
        public void SetError(Exception error)
        {
            LastState = SharingState.Error;
            LastError = error;
            ServiceRunning = false;
            ReverseConnectionEstablished = false;
        }

        /// <summary>
        /// Passing SharingType.None keeps the previous type, so a type set when sharing started
        /// survives later state changes.
        /// </summary>
        public void SetState(SharingState state, SharingType sharingType = SharingType.None)
        {
            if (state == SharingState.Error)
                throw new ArgumentException("Use SetError() to set SharingState.Error state.");

            LastState = state;

            if (sharingType != SharingType.None)
                SharingType = sharingType;

            // Every state after ServiceStopped counts as running, including ServiceStopping and
            // ReverseConnectionClosed. For example, ServiceStarting (4) gives true and
            // ServiceStopped (3) gives false.
            ServiceRunning = (LastState > SharingState.ServiceStopped);

            // True only for the four states from the connection being established up to it
            // starting to close. ReverseConnectionClosed gives false.
            ReverseConnectionEstablished = (
                (LastState == SharingState.ReverseConnectionEstablished) ||
                (LastState == SharingState.SharingStarted) ||
                (LastState == SharingState.SharingStopped) ||
                (LastState == SharingState.ReverseConnectionClosing));
        }

        public void SetGateway (string gatewayStationSpecifier, string gatewayProtocol, Int32 gatewayPort)
        {
            GatewayStationSpecifier = gatewayStationSpecifier;
            GatewayProtocol = gatewayProtocol;
            GatewayPort = gatewayPort;
        }

        /// <summary>
        /// True for None, Error, UserDidntAllowScreenSharing and ServiceStopped, so a session that
        /// failed can be started again.
        /// </summary>
        public bool ServiceCanBeStarted 
        { 
            get 
            { 
                return LastState < SharingState.ServiceStarting; 
            }
        }

        /// <summary>
        /// True after an error, or from ServiceStarted through ReverseConnectionClosed. False while
        /// starting or already stopping.
        /// </summary>
        public bool ServiceCanBeStopped 
        { 
            get 
            { 
                return (LastState == SharingState.Error) ||
                       ((LastState >= SharingState.ServiceStarted) && (LastState < SharingState.ServiceStopping));
            }
        }

        public SharingState LastState { get; private set; }
        public Exception LastError { get; private set; }
        public SharingType SharingType { get; private set; }
        public bool ServiceRunning { get; private set; }
        public bool ReverseConnectionEstablished { get; private set; }

        public string GatewayStationSpecifier { get; private set; }
        public string GatewayProtocol { get; private set; }
        public Int32 GatewayPort { get; private set; }
    }

    public class SharingStateSummaryEventArgs : EventArgs
    {
        public SharingStateSummaryEventArgs(SharingStateSummary summary)
        {
            // Copying keeps later SetState or SetError calls on the source from changing what
            // handlers receive.
            Summary = new SharingStateSummary (summary);
        }

        public SharingStateSummary Summary { get; private set; }
    }
}
