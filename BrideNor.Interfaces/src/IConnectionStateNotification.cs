/*
 * Lets an object report connection state changes to subscribers.
 */
using System;

namespace BrideNor.Interfaces
{
    public interface IConnectionStateNotification
    {
        event EventHandler<ConnectionStateEventArgs> ConnectionStateChanged;
    }
}
