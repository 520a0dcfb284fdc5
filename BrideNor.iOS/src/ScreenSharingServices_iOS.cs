/*
 * Polls the platform services every two seconds while state refresh runs, and raises
 * CurrentSharingStateSummary only when the resulting summary differs from the last one reported.
 * Starting and stopping sharing pass straight to the platform services. Nothing is raised until
 * StartStateRefresh starts the timer, and the timer's ticks arrive on thread-pool threads.
 */
using System;
using System.Timers;
using BrideNor.Interfaces;
using Proxy.Mono.Utility.PrxLog;

namespace BrideNor.iOS
{
    internal sealed class ScreenSharingServices_iOS : IScreenSharingServices
    {
        private EventHandler<SharingStateSummaryEventArgs> _currentSharingStateSummary;
        private Timer _stateRefreshTimer;
        /// <summary>
        /// Null until the first report, so the first summary is raised whether or not it equals
        /// anything; the value is kept across StopStateRefresh.
        /// </summary>
        private SharingStateSummary _lastReportedSummary;

        public event EventHandler<SharingStateSummaryEventArgs> CurrentSharingStateSummary
        {
            add => _currentSharingStateSummary += value;
            remove => _currentSharingStateSummary -= value;
        }

        /// <summary>
        /// Unhooks and closes any previous timer before storing the new one, so only one timer
        /// feeds reports; a failure while closing is only logged, and a null value throws.
        /// </summary>
        private Timer StateRefreshTimer
        {
            set
            {
                try
                {
                    if (_stateRefreshTimer != null)
                        _stateRefreshTimer.Elapsed -= OnTimedEvent;
                    _stateRefreshTimer?.Close();
                }
                catch (Exception ex)
                {
                    Log.WriteError($"Failed: {ex.Message}");
                }
                _stateRefreshTimer = value ?? throw new ArgumentException("Unable to remove state checking time because it was null");
            }
        }

        private SharingStateSummary LastReportedSummary { set => _lastReportedSummary = value; }

        public void StartSharing(SharingType sharingType)
        {
            ServicesInstanceManager.Instance.PlatformServices.StartSharing(sharingType);
        }

        public void StopSharing()
        {
            ServicesInstanceManager.Instance.PlatformServices.StopSharing();
        }

        /// <summary>
        /// Each call replaces the earlier timer, and the first poll comes two seconds after
        /// starting rather than at once.
        /// </summary>
        public void StartStateRefresh()
        {
            SetTimer();
            ResetTimer();
        }

        /// <summary>
        /// Setting the field to null lets a later StartStateRefresh build a fresh timer.
        /// </summary>
        public void StopStateRefresh()
        {
            try
            {
                _stateRefreshTimer?.Close();
            }
            catch (Exception ex)
            {
                Log.WriteError($"Failed: {ex.Message}");
            }
            _stateRefreshTimer = null;
        }

        private void SetTimer()
        {
            // Create a timer with a two second interval.
            StateRefreshTimer = new System.Timers.Timer(2000);
            // Hook up the Elapsed event for the timer. 
            _stateRefreshTimer.Elapsed += OnTimedEvent;
        }

        private void ResetTimer()
        {
            _stateRefreshTimer?.Start();
        }

        /// <summary>
        /// In the Error state the summary wraps the platform's error text, or "Error" when that
        /// text is null; otherwise it holds the current state and sharing type.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            var summary = new SharingStateSummary();
            var platformServices = ServicesInstanceManager.Instance.PlatformServices;
            if (platformServices.SharingState == SharingState.Error)
                summary.SetError(new SharingException(platformServices.SharingError ?? nameof(SharingState.Error)));
            else
                summary.SetState(platformServices.SharingState, platformServices.SharingType);

            ReportSummary(summary);
        }

        /// <summary>
        /// Repeated ticks with an equal state raise one event, nothing is raised while no handler
        /// is attached, and the summary is stored before the handlers run.
        /// </summary>
        private void ReportSummary(SharingStateSummary summary)
        {
            if ((_currentSharingStateSummary != null) && ((_lastReportedSummary == null) || (!summary.Equals(_lastReportedSummary))))
            {
                this.Log.WriteDebug("Reporting summary: {0}, LastReportedSummary: {1}", summary.LastState.ToString("G"), _lastReportedSummary?.LastState.ToString("G") ?? "(null)");
                LastReportedSummary = summary;
                _currentSharingStateSummary(this, new SharingStateSummaryEventArgs(summary));
            }
        }
        private InstanceLogger Log { get; } = new InstanceLogger(DebugLogger.Log, nameof(ScreenSharingServices_iOS));
    }
}
