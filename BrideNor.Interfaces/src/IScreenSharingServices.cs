/*
 * Starts and stops screen or camera sharing and a periodic state refresh, reporting progress
 * through state summary events.
 */
using System;

namespace BrideNor.Interfaces
{
    public interface IScreenSharingServices
    {
        event EventHandler<SharingStateSummaryEventArgs> CurrentSharingStateSummary;

        void StartSharing(SharingType type);
        void StopSharing();
        void StartStateRefresh();
        void StopStateRefresh();
    }
}
