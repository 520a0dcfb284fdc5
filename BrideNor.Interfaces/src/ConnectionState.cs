/*
 * Connection lifecycle states, plus the event payload that carries either a new state or an error
 * together with the Error state.
 */
using System;
namespace BrideNor.Interfaces
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Error
    }

    public class ConnectionStateEventArgs : EventArgs
    {
        public ConnectionStateEventArgs(ConnectionState state)
        {
            State = state;
        }

        /// <summary>
        /// Forces the state to Error. The other constructor leaves Error null, even when it is
        /// given ConnectionState.Error.
        /// </summary>
        public ConnectionStateEventArgs(Exception error)
        {
            State = ConnectionState.Error;
            Error = error;
        }

        public ConnectionState State { get; private set; }
        public Exception Error { get; private set; }
    }
}
