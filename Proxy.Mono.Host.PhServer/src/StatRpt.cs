/*
 * Keeps one record per configured gateway and runs a single long-running loop that walks those
 * records. For each record that is due, the loop resolves it, opens a reverse connection, drops a
 * duplicate control connection, or sends a status call over an existing control connection, then
 * sleeps on wait handles until the next deadline or signal. Message-server callbacks for opened,
 * closed, succeeded and failed connections update the same records under one shared critical
 * section and wake the loop through auto-reset events. Shutdown reporting sets a shutdown mode and
 * blocks the caller for up to 30 seconds. During that time, counters of processed gateways and of
 * started and finished reverse connections are compared against the record count. After each
 * change the module state is recomputed and the best connect parameters are republished, and
 * StatusReportStartup must run first because it starts the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxPlatformInfo;

namespace Proxy.Mono.Host.PhServer
{

    /// <summary>Class StatRpt implements IStatusReport and IStatusReportEx</summary>
   public class StatRpt : IStatusReport, IStatusReportEx {

        /// <summary>
        /// Event handler for status updates to the settings console's Status Tab
        /// </summary>
        /// <param name="eventCode"> numeric code, aligned with enum ReportingModuleEventCode </param>
        /// <param name="wszInfo"> alphanumeric string describing step of gateway reporting process</param>
        public delegate void OnStatusReportingProgress( ReportingModuleEventCode eventCode, string wszInfo );

        /// <summary>
        /// Raised when the status reporting process advances.
        /// </summary>
        public event OnStatusReportingProgress StatusReportingProgress;


        #region Statics
        /// <summary>
        /// Built on the first read of Instance and returned by every later read, so all callbacks
        /// and the loop share one set of records, events and counters.
        /// </summary>
        private static StatRpt               instance;    // the unique StatRpt object

        private static uint                  dwOffset = 0;
        /// <summary>
        /// Last idle-report interval that was logged; starting at the largest uint makes the first
        /// GetTimeToReportAfterIdle call log its value unless the configured value is exactly that
        /// maximum.
        /// </summary>
        private static uint                  s_dwLastKnownTime = 0xFFFFFFFF;

        #endregion

        /// <summary>
        /// Guards KnownGateways_ and the per-record fields that the loop and the message-server
        /// callbacks both change; several methods release it before calling into the message server
        /// manager or before blocking.
        /// </summary>
        private PrxCriticalSection           CritSec_;
        /// <summary>
        /// The running loop task, or null when none is running; StartThread only creates one while
        /// this is null, and StopThread clears it after the task has finished.
        /// </summary>
        private Task                         Task_;
        /// <summary>
        /// One record per configured gateway in settings order, rebuilt by UpdateGatewayDatabase;
        /// the order matters because CheckForEarlierDuplicateGatewayConfig lets earlier records
        /// with the same gateway id take precedence, and the loop index walks this list round
        /// robin.
        /// </summary>
        private ActiveGatewayConfigList      KnownGateways_;

        /// <summary>
        /// Event bits ORed in by UpdateStatusReportAtInterrupt and taken in one step by
        /// UpdateStatusReportInternal, which swaps in zero so each pending bit is merged into
        /// exactly one pass; bit 16 is treated as shutdown.
        /// </summary>
        private int                          g_dwInterruptEvents;
        /// <summary>
        /// Count of records that have finished a reporting pass;
        /// StatusReportInternal_InitializeShutdownState resets it to zero, and shutdown reporting
        /// is only complete once it reaches the record count.
        /// </summary>
        private int                          g_nGatewaysProcessed;
        /// <summary>
        /// Incremented once StartReverseConnect has issued a connection; shutdown completion waits
        /// until the finished count below catches up with it.
        /// </summary>
        private int                          g_nCreateClientAppStarted;
        /// <summary>
        /// Incremented by the success and failure callbacks of a reverse connection, never reset
        /// here, so only its relation to the started count is meaningful.
        /// </summary>
        private int                          g_nCreateClientAppFinished;
        /// <summary>
        /// Snapshot of domain-controller reachability taken each time the loop reinitializes;
        /// IsDCReachable returns it without querying again.
        /// </summary>
        private bool                         g_isDCreachable;
        /// <summary>
        /// Set when shutdown reporting begins and cleared by UpdateStatusReportConfiguration; while
        /// set, records end in completed instead of idle, failed records are skipped, unresolved
        /// ones are not resolved, and closed connections are not rescheduled.
        /// </summary>
        private bool                         g_bInShutdownMode;
        /// <summary>
        /// Record whose reverse connection is in flight; StartReverseConnect sets it, and either
        /// the first open-connection callback takes it to store the message server id or the error
        /// callback takes it to record the failure.
        /// </summary>
        private ActiveGatewayConfig          g_pPendingACTIVEGATEWAY;
        /// <summary>
        /// Code of the last progress event fired, used only to drop repeated idle (0) events.
        /// </summary>
        private int                          gLastEventCode;

        /// <summary>
        /// Manual reset: once set it stays signaled, so IsTimeToStop keeps returning true and every
        /// later wait that includes it returns at once.
        /// </summary>
        private EventWaitHandle              g_hEvent_StopThread;
        /// <summary>
        /// Auto reset and created signaled; the loop polls it at the top of each pass and rebuilds
        /// the record list when it is set.
        /// </summary>
        private EventWaitHandle              g_hEvent_Reinitialize;
        /// <summary>
        /// Auto reset; set by callbacks and interrupt updates to end the loop's idle wait early so
        /// it re-scans the records.
        /// </summary>
        private EventWaitHandle              g_hEvent_ReportToGateways;
        /// <summary>
        /// Auto reset; ends both the loop's idle wait and a pending StartReverseConnect wait when
        /// shutdown reporting starts.
        /// </summary>
        private EventWaitHandle              g_hEvent_Shutdown;
        /// <summary>
        /// Auto reset; set by every StatusReportSignalAdvancement so that a caller waiting in
        /// UpdateStatusReportInternal for shutdown reporting wakes and re-checks.
        /// </summary>
        private EventWaitHandle              g_hEvent_ShutdownProcessed;
        /// <summary>
        /// Auto reset; set by the reverse-connect success and failure callbacks to end the wait in
        /// StartReverseConnect.
        /// </summary>
        private EventWaitHandle              g_hEvent_ConnectionComplete;

        /// <summary>
        /// Overall module state recomputed by ReEvaluateStatusReportingModuleState and copied to
        /// Status for the console.
        /// </summary>
        private StatusReportingModuleState   statusReportingModuleState_;
        private Settings                     settings;
        private Status                       status;
        /// <summary>
        /// Set while FlagGatewaysThatNeedUpdate runs so a nested call returns without flagging
        /// again.
        /// </summary>
        private bool                         InFlagGateways;
        private InstanceLogger               instanceLogger;


        
        /// <summary>
        /// constructor
        /// </summary>
        private StatRpt( ) {
            CritSec_          = new PrxCriticalSection();
            KnownGateways_    = new ActiveGatewayConfigList();

            // Stop is manual reset so it stays set for every check after StopThread; the others
            // are auto reset, so one wait consumes one signal.
            g_hEvent_StopThread         = new EventWaitHandle( false, EventResetMode.ManualReset );
            // Starting signaled means the first reinitialize check succeeds even before the loop
            // sets the event itself.
            g_hEvent_Reinitialize       = new EventWaitHandle( true,  EventResetMode.AutoReset );
            g_hEvent_ReportToGateways   = new EventWaitHandle( false, EventResetMode.AutoReset );
            g_hEvent_Shutdown           = new EventWaitHandle( false, EventResetMode.AutoReset );
            g_hEvent_ShutdownProcessed  = new EventWaitHandle( false, EventResetMode.AutoReset );
            g_hEvent_ConnectionComplete = new EventWaitHandle( false, EventResetMode.AutoReset );

            // Both singletons are captured once here; every later read of settings and status uses
            // these references.
            settings          = Settings.Instance;
            status            = Status.Instance;
         }


        /// <summary>destructor</summary>
        ~StatRpt()
        {
            // release the events
            g_hEvent_StopThread.Dispose();
            g_hEvent_Reinitialize.Dispose();
            g_hEvent_ReportToGateways.Dispose();
            g_hEvent_Shutdown.Dispose();
            g_hEvent_ShutdownProcessed.Dispose();

            g_hEvent_ConnectionComplete = null;
            g_hEvent_StopThread = g_hEvent_Reinitialize = g_hEvent_ReportToGateways = g_hEvent_Shutdown = g_hEvent_ShutdownProcessed = null;
        }


        /// Static Public Properties

        /// <summary>
        /// Public singleton property to access StatRpt.
        /// </summary>
        public static StatRpt Instance {
            get {
                // The first read constructs the object, which also resolves the Settings and
                // Status singletons; later reads return the same object.
                if ( instance == null ) {
                    instance =  new StatRpt();
                }
                return instance;
            }
        }

        /// <summary>The next read of Instance builds a new StatRpt (Server.ResetInstance).</summary>
        public static void ResetInstance() {
            instance = null;
        }


        /// <summary>Prefixes a workstation ID with "w=" (and braces) if it doesn't have it yet.</summary>
        public static string EnsureWorkstationIDPrefix( string wksID ) {
            // Comparisons ignore case. Example: "abc" becomes "w={abc}", "{abc}" becomes
            // "w={abc}", and "W={abc}" is returned unchanged; a null argument throws on
            // StartsWith.
            if ( ! wksID.StartsWith( "w=", StringComparison.OrdinalIgnoreCase ) )
                if ( ! wksID.StartsWith( "{", StringComparison.OrdinalIgnoreCase ) )
                    return "w={" + wksID + "}";
                else
                    return "w=" + wksID;
            else
                return wksID;
        }


        /// Public Methods



        /// <summary>Initializes status reporting for all the Gateways known to the local machine
        /// and starts the status reporting thread.
        /// </summary>
        public void StatusReportStartup() {
            Log.WriteInfo( DBG.STATRPT, "StatusReportStartup entered" );


            // The lock is held across startup so that callbacks cannot change the records between
            // the interrupt flagging and the creation of the loop task.
            using ( new SimpleLock( ref CritSec_, Lock:true ) )
            {

                UpdateSessionManagerParameters( );

                // Code 2 is the startup event; if the list is still empty, as it is before the
                // loop's first reinitialize, this only takes the pending interrupt bits and flags
                // nothing.
                UpdateStatusReportInternal( 2 );      // startup

                // Starts the loop only if no task exists yet, so a repeated startup call does not
                // create a second loop.
                StartThread( null );

            }

            Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportStartup exited" );
        }

        /// <summary>Reports the shutdown to all the Gateways known to the local machine
        /// and stops the status reporting thread.
        /// </summary>
        public void StatusReportShutdown()
        {
            // Order matters: the state goes offline first, then the shutdown report blocks for up
            // to 30 seconds, and only then is the loop stopped and joined.
            Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportShutdown entered" );

            // Update the HostState to Offline
            status.State = HostState.stateNotRunning;

            // force shutdown
            UpdateStatusReportInternal( 16 );     // shutdown

            // stop thread
            StopThread();

            // When the loop ran to its exit it called UpdateGatewayDatabase(false), which empties
            // the list, so the count logged here is normally zero.
            using ( new SimpleLock( ref CritSec_, true ) )
            {
                Log.WriteError( DBG.STATRPT, "StatusReporting: StatusReportShutdown exited but the Known Gateways count is: {0}", KnownGateways_.Count() );
            }

            Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportShutdown exited" );
        }


        /// <summary>
        /// Called by API for MessageServer to report that it processed a new administrative connection
        /// </summary>
        /// <param name="pServer"></param>
        /// <param name="bIsControlConnection"> TRUE if MessageServer concluded this is a control connection from Host to Gateway, FALSE otherwise</param>
        /// <param name="hrCtrlConnReason"> control connection failure reason code </param>
        /// <param name="bFirstCall"> TRUE if this is the first call for this connection</param>
        /// <param name="caller"> caller context</param>
        public void StatusReportProcessOpenAdminConnection( HostMessageServer  pServer, bool               bIsControlConnection, int                hrCtrlConnReason, bool bFirstCall, STATRPT_CTX caller)
        {
            // Matching and record updates happen under the lock; republishing, recomputing state
            // and waking the loop follow after it is released.
            using ( new SimpleLock( ref CritSec_, Lock:true ) )
            {

                Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportProcessOpenAdminConnection() ref={0}  bIsCtrlConn={1} hrCtrlConnReason=0x{2:X}, caller={3}",
                               pServer.CurrentConnection.Reference ?? "<none>", bIsControlConnection, hrCtrlConnReason, caller );


                // Connections without a reference cannot belong to a record, so they skip matching
                // but still trigger the republish, recompute and wake below.
                if ( pServer.CurrentConnection.Reference != null && pServer.CurrentConnection.Reference.Length > 0 ) {

                    string strWksID = EnsureWorkstationIDPrefix( pServer.CurrentConnection.Peer.WorkstationID);

                    string strRef = pServer.CurrentConnection.Reference;

                    // References containing '|' use the [key]|[anything] form that
                    // IsKnownGatewayByReference splits, and they are not control connections;
                    // returning here also skips the republish and the wake-up.
                    if (strRef.Contains('|'))
                    {
                        // skip processing for pseudo gateway configs of non-control connections
                        Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportProcessOpenAdminConnection() ref={0} indicates normal admin connection, exiting", strRef );
                        return;
                    }

                    // The first callback for a connection started by StartReverseConnect stores
                    // the new message server id on the pending record, whether or not the record
                    // matches below, so later closes and drops can find it by id.
                    if ( bFirstCall ) {
                        ActiveGatewayConfig pItem = g_pPendingACTIVEGATEWAY;
                        if ( pItem != null ) {
                            pItem.msgServerKey = pServer.ID;
                            g_pPendingACTIVEGATEWAY = null;
                        }
                    }

                    // Every record matching both the peer's prefixed workstation id and the
                    // reference key is updated, so duplicate records for the same gateway all
                    // become active.
                    foreach( ActiveGatewayConfig item in KnownGateways_ ) {

                        string strGWUID = item.config.GatewayGUID;

                        // Case-sensitive match; GatewayGUID holds the prefixed form because
                        // ProcessNewMessageServerConnection stores the prefixed workstation id,
                        // which is why the peer id is prefixed before comparing.
                        if ( strWksID == strGWUID  &&  strRef == item.key ) {

                            Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportProcessOpenAdminConnection FOUND ref={0} for Station={1} Wks={2}, setting bIsCtrlConn={3}",
                                           strRef, item.stationSpecifier, strWksID, bIsControlConnection );

                            item.isConnectionActive = true;
                            item.isCtrlConnection   = bIsControlConnection;
                            // update gwconfig, single source of truth
                            item.config.IsConnectionActive = true;
                            item.config.IsControlConnection = bIsControlConnection;
                            // Only a failure code overwrites LastStatus; a success reason leaves
                            // the existing status in place, including the initializing value 1.
                            if (HRESULT.FAILED(hrCtrlConnReason))
                            {
                                item.config.LastStatus = hrCtrlConnReason;
                            }
                        }

                    }
                }
            }

            // These three steps run outside the lock; ReEvaluateStatusReportingModuleState takes
            // the lock itself.
            UpdateSharedMemoryWithBestInfo();

            ReEvaluateStatusReportingModuleState();

            // Wakes the loop so it re-scans with the new connection flags, for example to switch a
            // record to status calls over its control connection.
            g_hEvent_ReportToGateways.Set();
        }


        /// <summary>
        /// Called by via API for MessageServer to report that an administrative connection just closed
        /// </summary>
        /// <param name="pServer"></param>
        /// <param name="bNeedToReconnectToGateway"> request to redo reverse connect to Gateway</param>
        /// <param name="dwReportAgainTime"> delay before report should be made</param>
        /// <returns></returns>
        public bool StatusReportProcessClosedAdminConnection( HostMessageServer  pServer, bool               bNeedToReconnectToGateway, int                dwReportAgainTime ) {

            // Returns true when at least one record matched the closed connection by workstation
            // id and key.
            bool bMatched                = false;

            using ( new SimpleLock( ref CritSec_, Lock:true ) ) {

                Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportProcessClosedAdminConnection() ref={0}", pServer.CurrentConnection.Reference ?? "<none>" );

                // Was this a connection to one of the known gateways?
                if ( pServer.CurrentConnection.Reference != null && pServer.CurrentConnection.Reference.Length > 0 ) {

                    bool bForceReinitialize      = false;

                    string strWksID = EnsureWorkstationIDPrefix( pServer.CurrentConnection.Peer.WorkstationID);

                    string strRef = pServer.CurrentConnection.Reference;

                    // Indexed loop because the nested duplicate scan below needs to skip the
                    // current index and log positions.
                    for ( int nItem = 0; nItem < KnownGateways_.Count; nItem++ ) {

                        ActiveGatewayConfig item = KnownGateways_[nItem];

                        string strGWUID = item.config.GatewayGUID;

                        if ( strWksID == strGWUID  &&  strRef == item.key )  {

                            Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportProcessClosedAdminConnection() found matching Station={0} (bCtrlConnection={1})",
                                           item.stationSpecifier, item.isCtrlConnection );

                            item.isConnectionActive = false;
                            item.isCtrlConnection = false;
                            // single source of truth
                            item.config.IsConnectionActive = false;
                            item.config.IsControlConnection = false;

                            // Resets the record's protocol choice from the config, so the next
                            // report uses the configured protocol again.
                            item.statusReportingProtocol = item.config.StatusReportingProtocol;

                            // This particular stored status forces a reconnect even when the
                            // caller did not ask for one, with a delay of at least 900000 ms.
                            if ( item.config.LastStatus == -1978916862 ) {

                                bNeedToReconnectToGateway = true;

                                dwReportAgainTime = Math.Max( dwReportAgainTime, 900000 ); // 15 minutes
                            }

                            // In shutdown mode a closed connection is not rescheduled, so the
                            // record keeps its current state.
                            if ( bNeedToReconnectToGateway  &&  g_bInShutdownMode == false ) {

                                Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportProcessClosedAdminConnection[{0}] marking matching [{1}] GWConfig[{2}] as needing report Station={3} (bCtrlConnection={4})",
                                               pServer, nItem, item.config.GatewayGUID, item.stationSpecifier, pServer.IsGatewayControlConnection );

                                item.state      = ActiveGatewayConfigState.need_report;

                                // The next due time is now plus at least 10 seconds, wrapping
                                // through uint like the tick count. Example: a requested delay of
                                // 0 gives now + 10000; with the forced case above it gives now +
                                // 900000. The loop's TICK_COMPARE test copes with the wrap.
                                item.lastReport = (uint)((long)GetStatReportTickCount( ) + Math.Max( dwReportAgainTime, 10000 ) );

                                // Clearing the key lets the loop's "no pending connection" test
                                // pass, so a new reverse connection can start once the record is
                                // due.
                                item.msgServerKey   = Guid.Empty;

                                // Also marks related records, meaning those with the same gateway
                                // id or with a still-empty id, as needing a report, but only if
                                // they are idle and not active. It then requests a reinitialize
                                // when any were marked.
                                for ( int nDupitem = 0; nDupitem < KnownGateways_.Count; nDupitem++ ) {

                                    ActiveGatewayConfig dupitem = KnownGateways_[nDupitem];

                                    string dupGWUID_ = dupitem.config.GatewayGUID;

                                    if ( nItem == nDupitem )
                                        continue;

                                    // A record with an empty gateway id is treated as related to
                                    // every gateway, since its identity is still unknown.
                                    if ( strGWUID != dupGWUID_  &&  dupGWUID_ != "" )  {
                                        continue;
                                    }

                                    if ( dupitem.state != ActiveGatewayConfigState.idle || dupitem.isConnectionActive ) {
                                      continue;
                                    }

                                    dupitem.state = ActiveGatewayConfigState.need_report;

                                    Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportProcessClosedAdminConnection[{0}] marking RELATED [{1}] GWConfig[{2}] as needing report Station={3}",
                                                   pServer, nDupitem, KnownGateways_[nDupitem].config.GatewayGUID, dupitem.stationSpecifier );

                                    bForceReinitialize = true;
                                }
                            }

                            // Counted toward shutdown completion; the counter is reset when
                            // shutdown starts, so increments made before then do not count.
                            Interlocked.Increment( ref g_nGatewaysProcessed );

                            Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportSignalAdvancement in StatusReportProcessClosedAdminConnection with nGatewaysProcessed = {0}, nCreateClientAppStarted = {1}, nCreateClientAppFinished = {2}",
                                           g_nGatewaysProcessed, g_nCreateClientAppStarted, g_nCreateClientAppFinished );

                            // The reinitialize rebuilds the list from settings; rebuilt records
                            // without an active connection restart at not_resolved.
                            if ( bForceReinitialize ) {
                                g_hEvent_Reinitialize.Set();
                            }

                            // Sets both the shutdown-processed event and the report event, so a
                            // shutdown waiter re-checks completion and the loop re-scans.
                            StatusReportSignalAdvancement();

                            bMatched = true;

                        }

                        // Separate from the match above: any record still tied to this message
                        // server id loses the id, even if workstation id or key did not match.
                        if (item.msgServerKey == pServer.ID)
                        {
                            item.msgServerKey = Guid.Empty;
                        }
                    }
                }
            }

            // Runs outside the lock so the newly inactive connection is reflected in the published
            // connect parameters.
            UpdateSharedMemoryWithBestInfo();

            return bMatched;
        }


        /// <summary>
        /// Picks a delay in milliseconds from the failure code, then raises it to a minimum that
        /// grows with consecutive failures. Example: an unlisted code with 12 failures gives
        /// max(300000, 60000) = 300000; a code mapped to 3600000 with 25 failures gives max(900000,
        /// 3600000) = 3600000.
        /// </summary>
        private static uint ComputeRetryDelay( int hr, uint nConsecutiveFailures ) {

            // Default for codes not listed below: 60 seconds.
            uint retryDelay = 60 * 1000;

            if ( hr == -1073430450 ) {
                // 240250 ms, just over four minutes.
                retryDelay = 4*60*1000 + 250;
            }
            else if ( hr == -1073430443 || hr == -1073430442 ) {
                retryDelay = 15*60*1000;
            }
            else if ( hr == -1073430518 || hr == -1073430427 || hr == -1073430500 ) {
                retryDelay = 15*60*1000;
            }
            else if ( hr == -1073430519 || hr == -1073430492 ) {
                retryDelay = 60*60*1000;
            }
            else if ( hr == -1073430457 || hr == -1073430456 ) {
                retryDelay = 60*60*1000;
            }

            // Minimum delay tiers: 60000 ms below 10 failures, 300000 ms from 10, and 900000 ms
            // from 20, since the two multiplications stack.
            uint minDelay = 60 * 1000;

            if ( nConsecutiveFailures >= 10 )
                minDelay = minDelay*5;

            if ( nConsecutiveFailures >= 20 )
                minDelay = minDelay*3;

            minDelay = Math.Max( minDelay, retryDelay );

            // A static method cannot use the instance Log property, so it writes to Debug.Log
            // directly.
            Debug.Log.WriteInfo( DBG.STATRPT, "ComputeRetryDelay(hr=0x{0:x8}, {1}) => {2}", hr, nConsecutiveFailures, minDelay );

            return minDelay;
        }


        /// <summary>Compares two tick counts, allowing for wrap-around.</summary>
        private static int TICK_COMPARE( uint a, uint b ) {
            // Subtracts as unsigned and reads the result as signed, so a later tick still compares
            // greater after the counter wraps, as long as the two values are less than 2^31 ms
            // apart. Example: a = 5 and b = 0xFFFFFFF0 give 21, so a counts as later.
            return (int) (a - b);
        }


        /// <summary>Current tick count used by status reporting.</summary>
        private static uint GetStatReportTickCount() {
            // Environment.TickCount is milliseconds since system start as a signed int; casting
            // keeps the bits, giving a counter that wraps from 0xFFFFFFFF to 0 about every 49.7
            // days.
            return (uint)Environment.TickCount;
        }


        /// <summary>Time (ms) after which an idle Gateway gets reported again.</summary>
        private uint GetTimeToReportAfterIdle() {
            
            // The "ReportAfterIdle" configuration value, in milliseconds, replaces the 12-hour
            // default; a non-numeric or out-of-range value keeps the default, and 0
            // turns off idle re-reporting because the loop requires a value above zero.
            uint   dwTime = 0x02932E00; // from config or 12 hours (12*60*60*1000)
            string strTime = "";
            Proxy.Mono.Utility.PrxConfig.Global.Handler.GetValue( "ReportAfterIdle", out strTime);
            uint dwParsed;
            if ( strTime != null && strTime.Length > 0 && uint.TryParse( strTime, out dwParsed ) ) {
                dwTime = dwParsed;
            }

            // Logs only when the value changes, because the loop calls this for every idle record
            // on every pass.
            if ( dwTime != s_dwLastKnownTime ) {
                Log.WriteInfo( DBG.STATRPT, "StatusReporting: Host will report after {0} ms of idle time (== {1} seconds == {2} minutes)", dwTime, dwTime/1000, dwTime/60000 );
                s_dwLastKnownTime = dwTime;
            }
            return dwTime;
        }

        /// <summary> Whether the DC was reachable at the last reinitialization </summary>
        public bool IsDCReachable {
            get {
                return g_isDCreachable;
            }
        }

        /// <summary>
        /// Starts as idle with empty text until the first non-suppressed progress event.
        /// </summary>
        private Tuple<ReportingModuleEventCode, string> lastStatusReportingProgress_ = new Tuple<ReportingModuleEventCode, string>(ReportingModuleEventCode.idle, "");

        /// <summary>
        /// The last StatusReportingProgress Event that was reported - code and message.
        /// </summary>
        public Tuple<ReportingModuleEventCode, string> LastStatusReportingProgress {
            get
            {
                return lastStatusReportingProgress_;
            }
            private set
            {
                lastStatusReportingProgress_ = value;
            }
        }

        /// <summary>Maps an outbound protocol name to the name of its listener protocol.</summary>
        private string ComputeListenerProtocolNameFromOutboundProtocolName(string strProtocol) {

            // Case-insensitive mapping: UDP gives the UDP listener name and TCP gives the TCP
            // listener name; any other protocol name is returned as given.
            string strListenerProtocol = strProtocol;

            if ( strProtocol.Equals( ProtocolUtilities.ProtocolToString(TransportProtocols.UDP), StringComparison.OrdinalIgnoreCase ) ) {
                strListenerProtocol = ProtocolUtilities.ProtocolToString(TransportProtocols.UDP_LISTENER);
                strListenerProtocol.ToUpper();
            }
            else
            {
                if ( strProtocol.Equals( ProtocolUtilities.ProtocolToString( TransportProtocols.TCP ), StringComparison.OrdinalIgnoreCase ) ) {
                    strListenerProtocol = ProtocolUtilities.ProtocolToString(TransportProtocols.TCP_LISTENER);
                    strListenerProtocol.ToUpper();
                }
            }

            return strListenerProtocol;
        }


        /// <summary>Recomputes the overall status reporting state from the known Gateways.</summary>
        private void ReEvaluateStatusReportingModuleState() {

            // The previous state is read before locking; the console is notified below only if the
            // recomputed state differs from it.
            StatusReportingModuleState prevState = statusReportingModuleState_;

            Log.WriteInfo( DBG.STATRPT, "StatusReporting: ReEvaluateStatusReportingModuleState initial state {0}", prevState );

            using ( new SimpleLock( ref CritSec_, Lock:true ) ) {

                // With no records, the four modular and service modes give Failure; other modes
                // give Failure only when ConnectByGateway is set, and Success otherwise.
                if ( KnownGateways_.Count() == 0 ) {

                    Log.WriteInfo( DBG.STATRPT, "StatusReporting: ReEvaluateStatusReportingModuleState found zero gateways" );

                    if ( ( Server.Instance.ServerMode == HostServerMode.TerminalServicesSession ) ||
                          ( Server.Instance.ServerMode == HostServerMode.ModularAlone ) ||
                            ( Server.Instance.ServerMode == HostServerMode.Service      ) ||
                              ( Server.Instance.ServerMode == HostServerMode.ServiceAlone ) )
                        
                        statusReportingModuleState_ = StatusReportingModuleState.error;

                    else
                    {
                        if ( settings.ConnectByGateway )                                     // NOSONAR
                            statusReportingModuleState_ = StatusReportingModuleState.error;
                        else
                            statusReportingModuleState_ = StatusReportingModuleState.ok;
                    }
                }
                else
                {
                    // Counts drive the result: any initializing record gives Initializing,
                    // otherwise any counted error gives Failure, otherwise Success.
                    int  nCountErrors       = 0;                // # of configured GWs with strange status
                    int  nCountInitializing = 0;                // # of configured GWs being initialized

                    for ( int nnNdx = 0; nnNdx < KnownGateways_.Count; nnNdx++ ) {

                        ActiveGatewayConfig item = KnownGateways_[nnNdx];

                        string stationSpecifier = item.stationSpecifier;

                        // Empty contexts are shown as the root context in the log only; the record
                        // is not changed.
                        string ctx = item.settingsContext;

                        if (ctx == null || ctx.Length == 0)
                        {
                            ctx = "blank (Root)";
                        }

                        if ( !(item.config is null) ) {

                            // LastStatus 1 is the initializing value that UpdateGatewayDatabase
                            // gives new records until a result arrives.
                            if ( item.config.LastStatus == 1 ) {

                                Log.WriteInfo( DBG.STATRPT, "StatusReporting: ReEvaluateStatusReportingModuleState KnownGateways_[{0}] is {1} in context {2}, config.LastStatus is initializing (S_FALSE)",
                                               nnNdx, stationSpecifier, ctx );
                                nCountInitializing++;
                            }
                            else
                            {
                                if ( HRESULT.FAILED( item.config.LastStatus ) ) {

                                    // avoid reporting an error for a Gateway that was found earlier
                                    string strGWUID = item.config.GatewayGUID;

                                    bool bEarlierIsOk = false;

                                    // An error is ignored when any other record, earlier or later,
                                    // has the same gateway id ignoring case and a succeeding
                                    // status. Two records with empty ids also match each other
                                    // this way.
                                    for ( int nnNdx2 =0 ; nnNdx2 < KnownGateways_.Count ; nnNdx2++ ) {

                                        ActiveGatewayConfig item2 = KnownGateways_[nnNdx2];

                                        string strGWUID2 = item2.config.GatewayGUID;

                                        if ( nnNdx != nnNdx2  &&  string.Compare( strGWUID, strGWUID2, ignoreCase:true) == 0 ) {
                                            int hr2 = item2.config.LastStatus;
                                            if ( HRESULT.SUCCEEDED( hr2 ) ) {
                                                Log.WriteInfo( DBG.STATRPT, "StatusReporting: ReEvaluateStatusReportingModuleState KnownGateways_[{0}] is {1} in context {2}, config.LastStatus {3} is an error but earlier KnownGateways_[{4}] is {5} (OK)",
                                                               nnNdx, stationSpecifier, ctx, item.config.LastStatus, nnNdx2, hr2 );
                                                bEarlierIsOk = true;
                                                break;
                                            }
                                        }
                                    }

                                    // skip processing of this GatewayConfig, since another one turned out to be OK
                                    if ( bEarlierIsOk )
                                        continue;

                                    nCountErrors++;
                                    Log.WriteInfo( DBG.STATRPT, "StatusReporting: ReEvaluateStatusReportingModuleState KnownGateways_[{0}] is {1} in context {2}, config.LastStatus {3} is an error",
                                                   nnNdx, stationSpecifier, ctx, item.config.LastStatus );
                        
                                }
                                else
                                {
                                    Log.WriteInfo( DBG.STATRPT, "StatusReporting: ReEvaluateStatusReportingModuleState KnownGateways_[{0}] is {1} in context {2}, config.LastStatus is 0 (S_OK)",
                                                   nnNdx, stationSpecifier, ctx );
                                }
                            }
                        }
                        else
                        {
                            Log.WriteError( DBG.STATRPT, "StatusReporting: ReEvaluateStatusReportingModuleState KnownGateways_[{0}] is {1} in context {2}, has no config!!",
                                            nnNdx, stationSpecifier, ctx );
                        }
                    }

                    Log.WriteInfo( DBG.STATRPT, "StatusReporting: ReEvaluateStatusReportingModuleState found {0} initializing, {1} errors", nCountInitializing, nCountErrors );

                    // Example: one initializing record and two errors give Initializing; no
                    // initializing records and one error give Failure.
                    if ( nCountInitializing > 0 ) {
                        statusReportingModuleState_ = StatusReportingModuleState.initializing;
                    }
                    else
                    {
                        if ( nCountErrors > 0 ) {
                            statusReportingModuleState_ = StatusReportingModuleState.error;
                        }
                        else {
                            statusReportingModuleState_ = StatusReportingModuleState.ok;
                        }
                    }
                }

            Log.WriteInfo( DBG.STATRPT, "StatusReporting: ReEvaluateStatusReportingModuleState new state = {0}", statusReportingModuleState_ );

            }
            // Published outside the lock; the console is notified only when the state actually
            // changed.
            this.status.StatusReportingState = statusReportingModuleState_;
            if (prevState != statusReportingModuleState_)
            {
                ConsoleManager.Instance.onStatusChanged();
            }
        }


        /// <summary>Publishes the best connect parameters to the workstation configuration.</summary>
        private void UpdateSharedMemoryWithBestInfo() {
            Log.WriteDebug( "UpdateSharedMemoryWithBestInfo, entered" );

            string strProtocol,  strStation, strGateway;
            // Zero means parameters were found; otherwise nothing is published and the previous
            // values remain.
            if ( GlobalGetBestConnectToSessionParameters( out strProtocol,  out strStation, out strGateway) == 0 ) {

                // Standard server mode publishes through one setter and every other mode through
                // the session setter, with the same three values.
                if (Proxy.Mono.Common.Host.HostModuleState.Instance.ServerMode == HostServerMode.Normal) {
                    WorkstationConfig.Instance.SetProxyBestConnectParameters(strProtocol, strStation, strGateway);
                } else  {
                    WorkstationConfig.Instance.SetProxyBestConnectToSessionParameters(strProtocol, strStation, strGateway);
                }
            }

            Log.WriteDebug( "UpdateSharedMemoryWithBestInfo, exiting" );
        }


        /// <summary>Records and raises a status reporting progress event.</summary>
        private void  Fire_OnStatusReportingProgressEvent( int eventCode, string wszInfo ) {

            // Suppresses repeated idle events: an idle code after a non-idle one goes through,
            // further idles do not. Because gLastEventCode starts at 0, an idle before any other
            // event is also dropped.
            if ( eventCode == 0  &&  gLastEventCode == 0 )              // We don't want to flood with idle messages.
                return;

            LastStatusReportingProgress   = new Tuple<ReportingModuleEventCode,string>( (ReportingModuleEventCode) eventCode, wszInfo );

            gLastEventCode = eventCode;

            // Names indexed by event code: 0 idle, 1 resolve, 2 resolve result, 3 connect, 4
            // connect result, 5 ping; the calls in this class use codes 0 to 5.
            string[] stateNames = new string[] { "Idle", "ResolveName", "ResolveName-Result", "ConnectTo", "ConnectTo-Result", "Ping", null };
            Log.WriteInfo( DBG.STATRPT, "StatusReporting: OnStatusReportingProgressEvent: firing code {0} ({1}) for '{2}'", eventCode, stateNames[eventCode], wszInfo );

            if ( StatusReportingProgress != null ) {
                // Handlers run on the thread pool, so a slow console handler does not block the
                // loop or a callback; the order in which handlers run is not guaranteed.
                Task.Run(() => {
                    this.StatusReportingProgress((ReportingModuleEventCode)eventCode, wszInfo);
                });
            }
            // The message server manager is notified on the calling thread, after the console
            // handlers have been queued.
            HostMessageServerManager.Instance.onHostStatusReportProgress(eventCode, wszInfo);

        }


        /// <summary>Finds the best Protocol, Station and Gateway to connect to this Host.</summary>
        private int GlobalGetBestConnectToSessionParameters( out string pbstrProtocol, out string pbstrStation, out string pbstrGateway ) {

            // order of preference:
            //  - a listener port for TCP
            //  - an active control connection to a Gateway

            bool   bContinue = false; // exit flag/condition
            // A listener on this host takes precedence; only if no TCP listener port is found are
            // the control-connection parameters of a gateway used.
            bool   bFound    = false; // successful indication
            uint   dwFamily  = 0;     // scoreboard


            pbstrProtocol = null;
            pbstrStation  = null;
            pbstrGateway = null;

            var nextListenerProtocols = settings.Protocols;
          
            // Runs at most two passes: the first tries TCP, the second ends the search, so only
            // the TCP listener is considered here.
            while ( ! bContinue ) {

                string tryProtocol = null;

                if (dwFamily++ == 0) { // TCP
                    tryProtocol = "TCP";
                }
                else
                {
                    bContinue = true;
                    bFound    = false;
                }

                // Search for a listener for this transport protocol
                if ( ! bContinue ) {

                    string nlSetting;

                    uint uiPort = nextListenerProtocols.ComputePortHint(tryProtocol, out nlSetting );
                    // ComputePortHint reports "no listener" with 0xFFFFFFFF; any other value
                    // becomes the protocol-and-port string, and the returned setting becomes the
                    // station.
                    if (uiPort != 0xFFFFFFFF) // null
                    {
                        ProtocolAndPort pnp = new ProtocolAndPort(tryProtocol, (int) uiPort );
                        pbstrProtocol = pnp.ToString();
                        pbstrStation = nlSetting;

                        bContinue = bFound = true;

                       }
                }
            }

            if ( bFound == false ) {

                // Fallback: the first root-context record with a control connection provides
                // protocol, gateway and prefixed station.
                bFound = StatusReportGetBestConnectToSessionViaGatewayParameters( out pbstrProtocol, out pbstrStation, out pbstrGateway );
            }

            if ( bFound) {        
                Log.WriteInfo( DBG.STATRPT, "GlobalGetBestConnectToSessionParameters returning protocol={0} gateway={1} station={2}", pbstrProtocol, pbstrGateway ?? "", pbstrStation );
            }
            else                
                Log.WriteWarning( DBG.STATRPT, "GlobalGetBestConnectToSessionParameters doesn't have any suggestions" );

            // The caller tests only for 0; the other value is a fixed failure code.
            return bFound ? 0 : -1978858752 ;
        }


        /// <summary>
        /// Find a Control gateway to use for Settings Only
        /// Returns success indicator and creates Gateway, Protocol, and StationSpecifier strings as "out" parameters.
        ///
        /// </summary>
        /// <param name="pbstrProtocol">Out Param: Control Gateway's Protocol string </param>
        /// <param name="pbstrStation">Out Param: Workstation ID of the Control Gateway's config, with prefix</param>
        /// <param name="pbstrGateway">Out Param: Control Gateway's StationSpecifier string.</param>
        /// <returns>True if a control gateway was found to have Protocol/Station/Gateway values that we should use for Settings Only</returns>
        private bool StatusReportGetBestConnectToSessionViaGatewayParameters(out string pbstrProtocol, out string pbstrStation, out string pbstrGateway) {
            // Possibly multiple control connections active at a given time, but for Settings Only it doesn't matter which we use,
            // So return the first matching one in the gateway list.

            pbstrProtocol = pbstrStation = pbstrGateway = null;

            // Records are scanned in list order, so with several control connections the earliest
            // root-context one (empty or "Root") is chosen.
            using (new SimpleLock(ref CritSec_, Lock:true)) {

                foreach (ActiveGatewayConfig item in KnownGateways_) {
                    if (item.isCtrlConnection) {
                        if (item.settingsContext == "" || item.settingsContext == "Root") {
                            ProtocolAndPort pp = new ProtocolAndPort(item.protocol, item.port);
                            pbstrProtocol = pp.ToString();
                            pbstrGateway  = item.stationSpecifier;
                            // The record's workstation id is prefixed with "w=" and braces so it
                            // has the same form as the ids matched elsewhere.
                            pbstrStation  = EnsureWorkstationIDPrefix(item.workstationID.ToString());
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Called by via API for MessageServer to report that a <br/>
        /// security model setting was successfully established<br/>
        /// for control connection to a gateway.<br/>
        /// </summary>
        /// <param name="pServer"></param>
        public void StatusReportReEvaluateSecurityModel( MessageServer pServer ) {

            // The whole lookup runs under the lock because it changes a record's security model.
            using ( new SimpleLock( ref this.CritSec_, Lock:true ) )
            {
                Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportReEvaluateSecurityModel({0:X}) ref={1}", pServer, pServer.CurrentConnection.Reference ?? "<none>" );


                if ( pServer.CurrentConnection.Reference != null && pServer.CurrentConnection.Reference.Length > 0 ) {

                    string strWksID = EnsureWorkstationIDPrefix( pServer.CurrentConnection.Peer.WorkstationID);

                    string strRef = pServer.CurrentConnection.Reference;

                    foreach ( ActiveGatewayConfig item in KnownGateways_ ) {

                        // Unlike the open and close callbacks, this match ignores case for both
                        // the workstation id and the reference key.
                        if ( string.Compare( strWksID, item.config.GatewayGUID, ignoreCase:true ) == 0  &&
                              string.Compare( strRef, item.key, ignoreCase:true ) == 0 ) {

                            string strIdentity = item.config.AuthenticatedIdentity;
                            string strSecret  = item.config.SharedSecret;
                            int  securityModel = item.config.SecurityModel;

                            Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportReEvaluateSecurityModel({0:X}) found securityModel = {1}  authIdentity={2}", pServer, securityModel, strIdentity );

                            // Except for model 4, a present shared secret switches both the config
                            // and the record to model 1; without a secret only a log line is
                            // written and nothing changes.
                            if ( securityModel != 4 ) {

                                if ( !string.IsNullOrEmpty( strSecret ) ) {
                                    item.config.SecurityModelInternal = securityModel = item.securityModel = 1;
                                }
                                else {
                                    Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportReEvaluateSecurityModel({0:X}) unexpected case with GWSidentity = [{1}] and SharedSecret = [{2}]",
                                                   pServer, strIdentity ?? "", strSecret != null ? Misc.HideSecret(strSecret) : "" );
                                }
                            }

                            Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportReEvaluateSecurityModel({0:X}) securityModel = {1}", pServer, securityModel );
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Records events that require attention by the status reporting thread and wakes it up.
        /// </summary>
        /// <param name="dwEvent"></param>
        public void UpdateStatusReportAtInterrupt( uint dwEvent ) {

            Log.WriteInfo( DBG.STATRPT, "StatusReporting: UpdateStatusReportAtInterrupt({0:X})", dwEvent );

            // Bits accumulate until the next UpdateStatusReportInternal takes them, which the loop
            // does on each pass.
            Interlocked.Or( ref g_dwInterruptEvents, (int) dwEvent );

            // A zero event only logs; a non-zero one flags idle records at once and wakes the loop
            // to act on them.
            if ( dwEvent != 0 ) {
                FlagGatewaysThatNeedUpdate( dwEvent );
                g_hEvent_ReportToGateways.Set();
            }
        }


        /// <summary>
        /// Processes the given events together with the pending interrupt events; on shutdown waits for the reports to complete.
        /// </summary>
        /// <param name="dwEvent"></param>
        public void UpdateStatusReportInternal( uint dwEvent ) {

            // The original value is kept only for the log; the merged value decides what is
            // processed.
            uint dwEventOrig = dwEvent;

            // Swapping in zero takes all pending interrupt bits in one step, so each bit is merged
            // into exactly one call.
            dwEvent |= (uint) System.Threading.Interlocked.Exchange( ref g_dwInterruptEvents, 0 );

            Log.WriteInfo( DBG.STATRPT, "StatusReporting: UpdateStatusReport({0:X}) + InterruptEvents({1:X})", dwEventOrig, dwEvent );

            // Bit 16 is shutdown. In Modular server mode the method returns here, so neither the
            // shutdown nor the interrupt bits just taken are flagged.
            if ( ( dwEvent & 16 ) != 0 ) {       // shutdown
                if ( Server.Instance.ServerMode == HostServerMode.TerminalServicesSession ) {
                    Log.WriteInfo( DBG.STATRPT, "StatusReporting: UpdateStatusReport(STATUSREPORT_SHUTDOWN) short-circuited because we're a TS instance" );
                    return;
                }
                // Counters and the processed event are reset and shutdown mode is set before
                // flagging and waking the loop, so the loop's next pass already runs in shutdown
                // mode.
                StatusReportInternal_InitializeShutdownState( );
            }

            // With the shutdown bit set, only idle records whose last status is 0 are flagged;
            // without it, every idle record is.
            FlagGatewaysThatNeedUpdate( dwEvent );

            if ( ( dwEvent & 16 ) != 0 ) {

                // force shutdown by setting stop event
                g_hEvent_Shutdown.Set( );

                // double set
                g_hEvent_ReportToGateways.Set();

                // wait for completion
                Log.WriteInfo( DBG.STATRPT, "StatusReporting: UpdateStatusReport(0x{0:X}) - start waiting for SHUTDOWN report to be processed", dwEvent );

                // Waits up to 30000 ms in total. Example: started at tick 1000 with now at 11000,
                // the next wait is 30000 - 10000 = 20000 ms; TICK_COMPARE keeps the deadline valid
                // across a tick wrap.
                bool  bReportingComplete = StatusReportInternal_IsShutdownReportingComplete( );
                uint  dwStart            = GetStatReportTickCount( );
                uint  dwNow              = dwStart;

                while (  !bReportingComplete  &&  ( TICK_COMPARE( dwNow, dwStart+30000U ) < 0 ) ) {

                    uint dwWait = 30000U-(dwNow - dwStart);

                    // Each StatusReportSignalAdvancement sets this event, and a signal ends the
                    // wait at once so completion is checked again.
                    g_hEvent_ShutdownProcessed.WaitOne( (int)dwWait );

                    bReportingComplete = StatusReportInternal_IsShutdownReportingComplete(  );

                    dwNow = GetStatReportTickCount( );
                }

                Log.WriteInfo( DBG.STATRPT, "StatusReporting: UpdateStatusReport(0x{0:X}) - done waiting for SHUTDOWN report to be processed (elapsed = {1} ms)", dwEvent, dwNow-dwStart );

                // Status settings are saved after the wait, whether it ended by completion, a
                // signal or the 30-second limit.
                settings.NotifySettingsChanged( SettingsID.Status );
                Log.WriteInfo( DBG.STATRPT, "StatusReporting: UpdateStatusReport(0x{0:X}) - completed flush of settings to disk", dwEvent );
            }
        }


        /// <summary>Forces the status reporting to reinitialize after a configuration change.</summary>
        public void UpdateStatusReportConfiguration() {

            Log.WriteInfo( DBG.STATRPT, "StatusReporting: UpdateStatusReportConfiguration (including force Reinitialization)" );

            // A configuration change leaves shutdown mode, so closed connections are rescheduled
            // again and records return to idle instead of completed.
            g_bInShutdownMode = false;

            UpdateSessionManagerParameters();

            // Requests a full rebuild of the records from settings on the loop's next pass.
            g_hEvent_Reinitialize.Set( );

            // Bits 4 and 8 flag idle records for a report; neither is part of 40, so lastReport is
            // only moved forward by 60 seconds.
            UpdateStatusReportAtInterrupt( 12 );
        }



        /// <summary>Wakes up the status reporting thread.</summary>
        private void UpdateKnownGatewayAddresses() {

            Log.WriteInfo( DBG.STATRPT, "StatusReporting: UpdateKnownGatewayAddresses" );

            g_hEvent_ReportToGateways.Set();
        }



        /// <summary>
        /// Looks up a known Gateway by its address.
        /// </summary>
        /// <param name="Address"></param>
        /// <param name="pSecurityModel"></param>
        /// <param name="pbstrSharedSecret"></param>
        /// <returns></returns>
        private bool IsKnownGateway( string Address, out int pSecurityModel, out string pbstrSharedSecret ) {
            
            Log.WriteInfo( DBG.STATRPT, "IsKnownGateway called" );

            pSecurityModel = 0;
            pbstrSharedSecret = null;

            using ( new SimpleLock( ref CritSec_, Lock:true ) )
            {
                // See if we can find a corresponding record in our gateway database
                foreach ( ActiveGatewayConfig item in KnownGateways_) {

                    // Returns the first record whose config address matches exactly
                    // (case-sensitive), with that config's security model and shared secret.
                    if ( item.config.Address == Address  ) {

                        pSecurityModel = item.config.SecurityModel;

                        pbstrSharedSecret = item.config.SharedSecret;

                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>Looks up a known Gateway by its connection reference.</summary>
        /// <param name="wszReference"></param>
        /// <param name="pSecurityModel"></param>
        /// <param name="pbstrSharedSecret"></param>
        /// <returns></returns>
        private bool IsKnownGatewayByReference( string wszReference, out int pSecurityModel, out string pbstrSharedSecret ) {

            Log.WriteInfo( DBG.STATRPT, "IsKnownGatewayByReference called for {0}", wszReference );

            pSecurityModel = 0;
            pbstrSharedSecret = null;

            // string has the format [<key>][|<anything>]

            int nnNdx = wszReference.IndexOf('|');

            // Takes the text before the first '|'. Example: "k1|x" gives "k1"; a reference with no
            // '|', or one starting with '|', is used whole because the index must be above 0.
            string strKey = wszReference.Substring( 0, nnNdx > 0 ? nnNdx : wszReference.Length );

            using ( new SimpleLock( ref CritSec_, Lock:true ) )
            {

                // See if we can find a corresponding record in our gateway database
                foreach( ActiveGatewayConfig item in KnownGateways_ ) {

                    // Keys are compared case-sensitively; the first record with this key wins.
                    if ( item.key == strKey ) {

                        pSecurityModel = item.config.SecurityModel;

                        pbstrSharedSecret = item.config.SharedSecret;

                        return true;
                    }
                }
            }

            return false;
        }



        /// <summary>Looks up the connection parameters of a known Gateway by its connection reference.</summary>
        /// <param name="wszReference"></param>
        /// <param name="bstrProtocol"></param>
        /// <param name="bstrStationSpec"></param>
        /// <param name="ppCertError"></param>
        /// <returns></returns>
        private bool IsKnownGatewayConnectionParmsByReference( string wszReference , out string bstrProtocol , out string bstrStationSpec,  out ProxyCertError ppCertError) {
            
            Log.WriteInfo( DBG.STATRPT, "IsKnownGatewayConnectionParmsByReference called for {0}", wszReference );

            bstrProtocol = null;
            bstrStationSpec = null;
            ppCertError = null;

            // string has the format [<key>][|<anything>]

            int   nnNdx   = wszReference.IndexOf('|');

            // Same key extraction as IsKnownGatewayByReference: the text before a '|' at a
            // position above 0, otherwise the whole reference.
            string strKey = wszReference.Substring( 0, nnNdx > 0 ? nnNdx : wszReference.Length );

            using ( new SimpleLock( ref CritSec_, Lock:true ) )
            {

                // See if we can find a corresponding record in our gateway database
                foreach( ActiveGatewayConfig item in KnownGateways_ ) {

                    if ( item.key == strKey ) {

                        // Protocol and port are combined into one string through ProtocolAndPort,
                        // the same form the loop uses in its logs and events.
                        bstrProtocol = (new ProtocolAndPort(item.config.Protocol, item.config.Port)).ToString();

                        bstrStationSpec = item.config.StationSpecifier;

                        ppCertError = item.config.CertError;

                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>Resets the shutdown bookkeeping and enters shutdown mode.</summary>
        private void StatusReportInternal_InitializeShutdownState() {

            // Resets the processed count, sets shutdown mode and clears the processed event, so a
            // signal from before shutdown cannot end the shutdown wait early; the started and
            // finished counters are left as they are.
            using ( new SimpleLock( ref CritSec_, Lock:true ) ) {

                Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportInternal_InitializeShutdownState" );

                g_nGatewaysProcessed = 0;
                g_bInShutdownMode = true;
                g_hEvent_ShutdownProcessed.Reset();
            }
        }

        /// <summary>
        /// One call wakes both a shutdown waiter and the loop, which is why every path that
        /// finishes a record calls it.
        /// </summary>
        private void StatusReportSignalAdvancement() {
            g_hEvent_ShutdownProcessed.Set();
            g_hEvent_ReportToGateways.Set();
        }

        /// <summary>
        /// Complete when there are no records, or when every record has been processed and every
        /// started reverse connection has finished. Example: 3 records, processed 3, started 2,
        /// finished 1 gives false.
        /// </summary>
        private bool StatusReportInternal_IsShutdownReportingComplete() {

            using ( new SimpleLock( ref CritSec_, Lock:true ) ) {

                Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportInternal_IsShutdownReportingComplete, nGatewaysProcessed = {0}, nCreateClientAppStarted = {1}, nCreateClientAppFinished = {2}",
                               g_nGatewaysProcessed, g_nCreateClientAppStarted, g_nCreateClientAppFinished );

                // Nothing to do if nothing known.
                if (KnownGateways_.Count() == 0) {
                    Log.WriteInfo( DBG.STATRPT, "StatusReporting: IsShutdownReportingComplete -> TRUE (no known Gateways)" );
                    return true;
                }

                // If we get here, we have known Gateways.  See if they've all gone through the reporting process.
                if ( g_nGatewaysProcessed < KnownGateways_.Count() ) {
                    Log.WriteInfo( DBG.STATRPT, "StatusReporting: IsShutdownReportingComplete -> FALSE processed({0}) < known({1})", g_nGatewaysProcessed, KnownGateways_.Count() );
                    return false;
                }

                // All gateways have been "seen", now wait for them to all be processed.
                if ( g_nCreateClientAppFinished < g_nCreateClientAppStarted ) {
                    Log.WriteInfo( DBG.STATRPT, "StatusReporting: IsShutdownReportingComplete -> FALSE finished({0}) < started({1})", g_nCreateClientAppFinished, g_nCreateClientAppStarted );
                    return false;
                }

                // Everything is complete.
                Log.WriteInfo( DBG.STATRPT, "StatusReporting: IsShutdownReportingComplete -> TRUE (all {0} Gateways processed)", KnownGateways_.Count() );
                return true;
            }
        }


        private void UpdateSessionManagerParameters() {
        }


        /// <summary>
        /// Merges the Gateway configs of an added settings context into the global Gateway configs.
        /// </summary>
        /// <param name="ctx">the added settings context</param>
        public void ProcessSettingsContextAdded( SettingsContext ctx ) {

            Log.WriteInfo( DBG.STATRPT, "StatRpt.ProcessSettingsContextAdded({0})", ctx.Context );

            // The whole merge runs under the lock; UpdateStatusReportConfiguration runs after the
            // lock is released.
            using ( new SimpleLock( ref CritSec_, Lock:true ) ) {

                // drop the global configs of this context that the context doesn't hold any more
                foreach ( GatewayConfig cfg in Settings.Instance.GatewayConfigs.CopyToArray() ) {

                    // Only global configs that belong to this context (compared ignoring case) are
                    // candidates for removal.
                    if ( ! StringExtensions.EqualsNoCase( cfg.SettingsContext, ctx.Context ) )
                        continue;

                    // A config is kept if the context still holds one with the same station
                    // specifier and serialized protocol, both compared exactly.
                    GatewayConfig match = ctx.Settings.GatewayConfigs.Find( g => g.StationSpecifier == cfg.StationSpecifier && g.ProtocolForSerialization == cfg.ProtocolForSerialization );

                    if ( !(match is null) ) {
                        Log.WriteInfo( DBG.STATRPT, "StatRpt.ProcessSettingsContextAdded: match found in ctx, retaining global GatewayConfig: {0}|{1}", cfg.StationSpecifier, cfg.ProtocolForSerialization );
                    }
                    else {
                        Log.WriteInfo( DBG.STATRPT, "StatRpt.ProcessSettingsContextAdded: no match found in ctx, deleting global GatewayConfig: {0}|{1}", cfg.StationSpecifier, cfg.ProtocolForSerialization );
                        Settings.Instance.DeleteGatewayConfig( cfg );
                    }
                }

                // add the configs of this context that aren't global yet
                foreach ( GatewayConfig cfg in ctx.Settings.GatewayConfigs.CopyToArray() ) {

                    // Configs missing a key, protocol or station specifier are skipped; the loop
                    // also treats records with these values empty as invalid.
                    if ( cfg.Key == null  ||  cfg.Key.Length == 0  ||  cfg.Protocol == null  ||  cfg.Protocol.Length == 0  ||  cfg.StationSpecifier == null  ||  cfg.StationSpecifier.Length == 0 ) {
                        Log.WriteInfo( DBG.STATRPT, "StatRpt.ProcessSettingsContextAdded: NOT Adding mal-formed GatewayConfig: {0}|{1}", cfg.StationSpecifier, cfg.ProtocolForSerialization );
                        continue;
                    }

                    // A context config is already global when a config with the same context,
                    // station specifier and serialized protocol exists.
                    GatewayConfig globalCfg = Settings.Instance.GatewayConfigs.Find( g => StringExtensions.EqualsNoCase( g.SettingsContext, ctx.Context ) &&
                                                                                         g.StationSpecifier == cfg.StationSpecifier &&
                                                                                         g.ProtocolForSerialization == cfg.ProtocolForSerialization );

                    if ( !(globalCfg is null) ) {
                        Log.WriteInfo( DBG.STATRPT, "StatRpt.ProcessSettingsContextAdded: match found in global, ignoring duplicate GatewayConfig: {0}|{1}", cfg.StationSpecifier, cfg.ProtocolForSerialization );
                        // The context config takes the global config's key, so both share one key
                        // and connection references resolve to the same record.
                        cfg.Key = globalCfg.Key;
                    }
                    else {
                        Log.WriteInfo( DBG.STATRPT, "StatRpt.ProcessSettingsContextAdded: nomatc found in global, adding GatewayConfig: {0}|{1}, and forcing controlmodeAlways", cfg.StationSpecifier, cfg.ProtocolForSerialization );
                        // New global configs are created with control mode 1 and carry the context
                        // config's key, so references built from either config match.
                        Settings.Instance.AddGatewayConfig( ctx.Context, cfg.Protocol, cfg.Port, cfg.StationSpecifier, 1, cfg.Ordinal ).Key = cfg.Key;
                    }
                }
            }

            // Leaves shutdown mode, requests a rebuild and flags the records so the changed set of
            // configs is reported.
            UpdateStatusReportConfiguration();
        }


        /// <summary>
        /// Removes the global Gateway configs of a deleted settings context.
        /// </summary>
        /// <param name="ctx">the deleted settings context</param>
        public void ProcessSettingsContextDeleted( SettingsContext ctx ) {

            using ( new SimpleLock( ref CritSec_, Lock:true ) ) {

                foreach ( GatewayConfig cfg in Settings.Instance.GatewayConfigs.CopyToArray() ) {

                    // Context names are compared ignoring case; every global config of the deleted
                    // context is removed before the rebuild below.
                    if ( StringExtensions.EqualsNoCase( cfg.SettingsContext, ctx.Context ) ) {
                        Log.WriteInfo( DBG.STATRPT, "StatRpt.ProcessSettingsContextDeleted: Deleting GatewayConfig: {0}|{1}", cfg.Key, cfg.StationSpecifier );
                        Settings.Instance.DeleteGatewayConfig( cfg );
                    }
                }
            }

            UpdateStatusReportConfiguration();
        }


        /// <summary>
        /// Flags the Gateways for a new report after a settings context changed.
        /// </summary>
        /// <param name="ctx">the changed settings context</param>
        public void ProcessSettingsContextChanged( SettingsContext ctx ) {
            // Event 40 flags idle records and, because it has bits in 40, also sets every record's
            // lastReport to now, so flagged records are due at once.
            Server.StatusReport.UpdateStatusReportAtInterrupt( 40 );
        }


        #region Private methods and data

        /// <summary>Marks idle Gateways as needing a report for the given events.</summary>
        private void FlagGatewaysThatNeedUpdate( uint dwEvent) {

            if ( dwEvent != 0 ) {

                using ( new SimpleLock( ref this.CritSec_, Lock:true ) )
                {
                    // Returns at once if a flagging pass is already under way, so nested calls do
                    // not flag twice.
                    if ( InFlagGateways ) {
                        return;
                    }

                    InFlagGateways = true;

                    Log.WriteInfo( DBG.STATRPT, "StatusReporting: FlagGatewaysThatNeedUpdate (nGateways={0})", KnownGateways_.Count() );

                    foreach ( ActiveGatewayConfig item in KnownGateways_ ) {

                        if ( item.state == ActiveGatewayConfigState.idle ) {

                            // A shutdown flags only idle records whose last status is 0, so
                            // records that last failed are not reported at shutdown; other events
                            // flag every idle record.
                            if (( dwEvent & 16 ) == 0 || item.config.LastStatus == 0 ) {

                                item.state      = ActiveGatewayConfigState.need_report;

                                // Moves the due time 60 seconds past the last report. Example: a
                                // record last reported 10 seconds ago becomes due in 50 seconds;
                                // one last reported 5 minutes ago is due at once.
                                item.lastReport = item.lastReport + 60 * 1000;

                                Log.WriteInfo( DBG.STATRPT, "StatusReporting: FlagGatewaysThatNeedUpdate changed {0} from IDLE to NEED REPORT", item.stationSpecifier );
                            }
                        }
                        else
                        {
                            switch( item.state ) {
                            case ActiveGatewayConfigState.not_resolved :
                                              Log.WriteInfo( DBG.STATRPT, "StatusReporting: FlagGatewaysThatNeedUpdate {0} is STATE_NOT_RESOLVED", item.stationSpecifier );
                                              break;
                                        
                            case ActiveGatewayConfigState.need_report  :
                                              Log.WriteInfo( DBG.STATRPT, "StatusReporting: FlagGatewaysThatNeedUpdate {0} is NEED REPORT (lastReport={1})", item.stationSpecifier, item.lastReport );
                                              break;
                                        
                            case ActiveGatewayConfigState.completed    :
                                              Log.WriteInfo( DBG.STATRPT, "StatusReporting: FlagGatewaysThatNeedUpdate {0} is STATE_COMPLETED", item.stationSpecifier );
                                              break;
                                        
                            default                                    :
                                              Log.WriteInfo( DBG.STATRPT, "StatusReporting: FlagGatewaysThatNeedUpdate {0} is UNKNOWN(%d)", item.stationSpecifier, item.state );
                                              break;
                            }
                        }

                        // Any bit in 40 sets lastReport to now for every record, whatever its
                        // state, so need_report and not_resolved records become due on the loop's
                        // next pass.
                        if ( ( dwEvent & 40 ) != 0 ) {
                            item.lastReport = GetStatReportTickCount( );
                        }
                    }

                    // Clears the guard so the next event can flag records again.
                    InFlagGateways = false;
                }
            }
        }



        // the DC does not support compressed user ids
        private bool statrptLookupIdentityString( string DomainWhackName, out ProxyUserAccount ppSid) {

            ppSid = null;

            return false;
        }

        private void statrptAddSidToAllSecurityDescriptors( ProxyUserAccount pSid )
        {
        }

        #endregion

        #region Private threads

        // Starts the status reporting thread if it isn't running yet.
        public void StartThread(object reference)
        {
            // Starts the loop only when no task exists; LongRunning asks the scheduler for a
            // dedicated thread, since the loop blocks for minutes at a time.
            using (new SimpleLock(ref this.CritSec_, Lock: true))
            {
                if (Task_ == null)
                {
                    Task_ = Task.Factory.StartNew<int>(Thread, reference, TaskCreationOptions.LongRunning);
                }
            }
        }

        // Stops the status reporting thread and waits for it.
        public void StopThread()
        {
            // Reads the field once, sets the manual-reset stop event and blocks until the loop
            // returns, which includes its final UpdateGatewayDatabase(false).
            Task task = Task_;
            if (task != null && task.Id != 0)
            {
                g_hEvent_StopThread.Set();
                task.Wait();
            }
            Task_ = null;
        }


        /// <summary>
        /// Compares a record with earlier records of the same gateway id and workstation id and
        /// returns the strongest outcome. The outcomes are 0 for go ahead, 1 for postpone, 2 when
        /// an earlier record already handles the gateway, with its index in nnNdx2, and 3 when this
        /// record's control connection should be dropped.
        /// </summary>
        private int CheckForEarlierDuplicateGatewayConfig(ActiveGatewayConfig pItem, int nnNdx, out int nnNdx2) {

            nnNdx2 = -1;

            int dwFlags = 0;

            string stnSpecifier =  pItem.config.GatewayGUID;

            // A record whose gateway id is still empty has not been resolved, so it cannot be
            // compared and proceeds with 0.
            if ( stnSpecifier == "" ) {

                Log.WriteInfo( DBG.STATRPT, "StatusReporting: CheckForEarlierDuplicateGatewayConfig GWConfig[{0}, key:{1}] GUID is unresolved for station {2}",
                               nnNdx, pItem.key, pItem.config.StationSpecifier );

                return( dwFlags );
            }

            // Only records before this one are checked, so the earliest record for a gateway takes
            // precedence.
            for ( int nnNdx3 = 0; nnNdx3 < nnNdx  &&  nnNdx3 < KnownGateways_.Count; nnNdx3++ ) {

                ActiveGatewayConfig dupitem = KnownGateways_[nnNdx3];

                string item_stnSpecifier =  dupitem.config.GatewayGUID;
                // Gateway ids are compared ignoring case, and the workstation ids must also be
                // equal, so records for the same gateway under different workstation ids are not
                // duplicates.
                if ( StringExtensions.EqualsNoCase( stnSpecifier, item_stnSpecifier ) && ( pItem.workstationID == dupitem.workstationID ) ) {

                    int hr = dupitem.config.LastStatus;

                    // The earlier record counts as handling the gateway if it has a control
                    // connection, or if it is idle or completed with no pending message server and
                    // a succeeding status.
                    if ( dupitem.isCtrlConnection  || ( ( dupitem.state == ActiveGatewayConfigState.idle || dupitem.state == ActiveGatewayConfigState.completed ) && ( dupitem.msgServerKey == Guid.Empty && HRESULT.SUCCEEDED( hr ) ) ) ) {

                        if ( pItem.isCtrlConnection ) {
                            // This record is the one that's out of date
                            Log.WriteInfo( DBG.STATRPT, "StatusReporting: CheckForEarlierDuplicateGatewayConfig GWConfig[{0}, key:{1}] triggered control connection drop due to GWConfig[{2}, key:{3}]",
                                           nnNdx, pItem.config.GatewayGUID, nnNdx3, dupitem.config.GatewayGUID );

                            // Math.Max keeps the strongest outcome; 3 and 2 stop the scan, while 1
                            // keeps scanning. Example: earlier record 0 gives 1 and record 1 gives
                            // 2, so the result is 2 with nnNdx2 = 1.
                            dwFlags = Math.Max( dwFlags, 3 );

                            break;
                        }
                        else
                        {
                            // The other record already handles this Gateway
                            Log.WriteInfo( DBG.STATRPT, "StatusReporting: CheckForEarlierDuplicateGatewayConfig GWConfig[{0}, key:{1}] marked idle due to GWConfig[{2}, key:{3}]",
                                           nnNdx, pItem.config.GatewayGUID, nnNdx3, dupitem.config.GatewayGUID );

                            dwFlags = Math.Max( dwFlags, 2 );

                            nnNdx2 = nnNdx3;

                            break;
                        }

                    }
                    else
                    {
                        // An earlier record with a message server id still has a connection
                        // pending or open, so this record waits.
                        if ( dupitem.msgServerKey != Guid.Empty ) {
                            Log.WriteInfo( DBG.STATRPT, "StatusReporting: CheckForEarlierDuplicateGatewayConfig GWConfig[{0}, key:{1}] postponed due to GWConfig[{2}, key:{3}]: has MsgServer id={4}",
                                           nnNdx, pItem.config.GatewayGUID, nnNdx3, dupitem.config.GatewayGUID, dupitem.msgServerKey.ToString() );

                            dwFlags = Math.Max( dwFlags, 1 );
                        }
                        else
                        {
                            // When this record holds a control connection and the earlier one is
                            // still mid-report, the decision waits until the earlier one settles.
                            if ( pItem.isCtrlConnection  &&  dupitem.state != ActiveGatewayConfigState.idle  &&  dupitem.state != ActiveGatewayConfigState.completed ) {
                                Log.WriteInfo( DBG.STATRPT, "StatusReporting: CheckForEarlierDuplicateGatewayConfig GWConfig[{0}, key:{1}] postponed due to GWConfig[{2}, key:{3}]: will reevaluate this control connection",
                                               nnNdx, pItem.config.GatewayGUID, nnNdx3, dupitem.config.GatewayGUID );

                                dwFlags = Math.Max( dwFlags, 1 );
                            }
                        }
                    }
                }
            }

            return( dwFlags );
        }


        private bool CheckForSkipGatewayConfigAtShutdown( ActiveGatewayConfig pItem, int nnNdx ) {

            // During shutdown, records whose last status is a failure are skipped instead of being
            // reported again.
            if ( g_bInShutdownMode  &&  HRESULT.FAILED( pItem.config.LastStatus ) ) {
                return true;
            }

            return false;
        }


        private void UpdateGatewayDatabase( bool bNormalOperation = true ) {

            // The lock is released explicitly before connections are stopped;
            // ReEvaluateStatusReportingModuleState then takes it again itself.
            using ( SimpleLock critSec_Lock = new SimpleLock( ref this.CritSec_, Lock:true ) ) {

                bool ifKnownGateways = KnownGateways_.Count() != 0;

                // List of other connections that should be dropped.
                List<Guid> connectionToDrop = new List<Guid>();

                Log.WriteInfo( DBG.STATRPT, "StatusReporting: UpdateGatewayDatabase starting (bNormal={0}) [bWereGateways={1}, # Gateways = {2}]",
                               bNormalOperation, ifKnownGateways, KnownGateways_.Count() );


                // Records are rebuilt in settings order, and that order decides duplicate
                // precedence.
                GatewayConfig[] configArr = settings.GatewayConfigs.CopyToArray();

                int nConfigs = configArr.Count();

                // The loop's exit call (false) and an empty configuration both empty the list and
                // drop every connection the records hold.
                if ( ( bNormalOperation==false ) || nConfigs == 0 ) {  

                    // 0 gateway configs

                    Log.WriteInfo( DBG.STATRPT, "StatusReporting: UpdateGatewayDatabase in case with NO GATEWAYs (bNormalOperation = {0}, nConfig = {1})", bNormalOperation, nConfigs );

                    // To reset the list of known gateways, we first close all control connections
                    List<Guid> ctrlConnectionToDrop = new List<Guid>();

                    foreach ( var item in KnownGateways_ ) {

                        if ( item.msgServerKey != Guid.Empty ) {
                            Log.WriteInfo( DBG.STATRPT, "StatusReporting: UpdateGatewayDatabase has control connection that will drop key={0} id={1}", item.key, item.msgServerKey );
                            ctrlConnectionToDrop.Add( item.msgServerKey);
                        }
                    }

                    // Clearing happens under the lock; the collected ids are stopped after
                    // unlocking, so StopMatchingControlConnectionsById runs without CritSec_ held.
                    KnownGateways_.Clear();

                    critSec_Lock.Unlock();

                    foreach( var item2 in ctrlConnectionToDrop) {
                        Log.WriteInfo( DBG.STATRPT, "StatusReporting: UpdateGatewayDatabase closing control connection id={0}", item2 );
                        HostMessageServerManager.Instance.StopMatchingControlConnectionsById( item2, StopAction.StopNow );
                    }

                    // With the list empty this applies the zero-gateway rule: Failure or Success
                    // depending on server mode and ConnectByGateway.
                    ReEvaluateStatusReportingModuleState();

                    return;
                }

                uint now = GetStatReportTickCount();

                Log.WriteInfo( DBG.STATRPT, "StatusReporting: UpdateGatewayDatabase found {0} GWConfigs in collection", nConfigs );

                // The old records are kept in a separate list to match against, and KnownGateways_
                // is refilled in configuration order.
                ActiveGatewayConfigList clonedActiveGatewayConfigList_list = new ActiveGatewayConfigList( KnownGateways_ );

                KnownGateways_.Clear( );

                // for each configured GW entry

                foreach( var gwconfig in configArr ) {

                    ActiveGatewayConfig activeGatewayConfig_wasABetterNameItem = null;

                    // reuse records (and their connections) of configs that were known before
                    foreach( var item in clonedActiveGatewayConfigList_list ) {

                        // The first equivalent old record is reused and removed from the pool
                        // below, so two configs can never share one record.
                        if (item.TestGatewayConfigForEquivalence( gwconfig )) {
                            activeGatewayConfig_wasABetterNameItem = item;
                            break;
                        }
                    }

                    if ( activeGatewayConfig_wasABetterNameItem != null ) {

                        var item = activeGatewayConfig_wasABetterNameItem;

                        Log.WriteInfo( DBG.STATRPT, "StatusReporting: UpdateGatewayDatabase {0} reuse key={1} {2}/{3} control={4} security={5}",
                                       KnownGateways_.Count(), item.key, item.protocol, item.stationSpecifier, item.controlMode, item.securityModel );

                        // Move the record to the new list.
                        KnownGateways_.Add( item );

                        // Take it out of the "things to clean up" list.
                        clonedActiveGatewayConfigList_list.Remove( item );

                        // The reused record takes the new config object, so later status updates
                        // go to the object now held in settings.
                        item.config = gwconfig;

                        // re-initialize record if connection was closed
                        if ( item.isConnectionActive == false  &&  item.isCtrlConnection == false ) {
                            item.state = ActiveGatewayConfigState.not_resolved;
                        }

                        // Setting lastReport to now makes not_resolved and need_report records due
                        // at once and restarts the idle interval for idle ones.
                        item.lastReport = now;
                    }
                    else
                    {
                        // Gateway Config was not cloned from an existing one.
                        ActiveGatewayConfig p =  new ActiveGatewayConfig();

                        p.state         = ActiveGatewayConfigState.not_resolved;

                        p.lastReport    = now;

                        // A new record starts unresolved with its connection flags cleared and
                        // LastStatus 1, so the module reports Initializing until a result arrives.
                        p.StoreConfig( gwconfig );

                        gwconfig.IsConnectionActive = false;
                        gwconfig.IsDuplicate = false;
                        gwconfig.IsControlConnection = false;
                        gwconfig.LastStatus = 1;             // initializing

                        Log.WriteInfo( DBG.STATRPT, "StatusReporting: UpdateGatewayDatabase {0} new GWConfig key={1} {2}/{3} control={4} security={5}",
                                       KnownGateways_.Count(), p.key, p.protocol, p.stationSpecifier, p.controlMode, p.securityModel );

                        KnownGateways_.Add(p);
                    }
                }

                // What's left in our original list are records that aren't in the new list.

                while( 0 < clonedActiveGatewayConfigList_list.Count() ) {

                    // Old records not matched by any config are discarded; any message server id
                    // they hold is collected for dropping.
                    ActiveGatewayConfig item = clonedActiveGatewayConfigList_list.First<ActiveGatewayConfig>();

                    clonedActiveGatewayConfigList_list.Remove( item );           // Take it out of the "things to clean up" list.

                    if ( item.msgServerKey != Guid.Empty ) {
                        Log.WriteInfo( DBG.STATRPT, "StatusReporting: UpdateGatewayDatabase old GWConfig has control connection that will drop key={0} id={1}", item.key, item.msgServerKey );
                        connectionToDrop.Add( item.msgServerKey );
                    }
                }
                    
                // Unlocked before stopping connections so the message server manager is never
                // called with CritSec_ held.
                critSec_Lock.Unlock();

                foreach( var id in connectionToDrop)
                {
                    Log.WriteInfo( DBG.STATRPT, "StatusReporting: UpdateGatewayDatabase closing control connection id={0}", id );
                    HostMessageServerManager.Instance.StopMatchingControlConnectionsById( id, StopAction.StopNow );
                }

                // Re-initialize state machine.
                ReEvaluateStatusReportingModuleState();
            }
        }


        /// <summary>Refreshes the DC reachability and rebuilds the Gateway database.</summary>
        private void ReinitializeStatusReportingState()
        {
            // update status reporting status for API
            g_isDCreachable = Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler.IsDCReachable;

            // update gateway database
            UpdateGatewayDatabase( true );
        }



        /// <summary>Resolves the Gateway specifier of a Gateway config.</summary>
        /// <param name="pItem"></param>
        /// <param name="bstrKey"></param>
        /// <param name="bstrProtocol"></param>
        /// <param name="bstrGWSpecifier"></param>
        /// <returns></returns>
        private int ResolveGatewaySpecifier( ActiveGatewayConfig pItem , string bstrKey, string bstrProtocol, string bstrGWSpecifier ) 
        {
            ProtocolAndPort pp = new ProtocolAndPort(pItem.protocol, pItem.port);
            string cppPortProtocol = pp.ToString();
                
            Log.WriteInfo( DBG.STATRPT, "StatusReporting: ResolveGatewaySpecifier({0}, {1}, {2})...", pItem.config.GatewayGUID ?? "-", cppPortProtocol, bstrGWSpecifier );

            string strEventDescription = bstrGWSpecifier + " via " + cppPortProtocol;

            // Fires the resolve event (code 1) before the record is updated.
            Fire_OnStatusReportingProgressEvent( 1, strEventDescription );      // resolve name

            int hr = 0;

            using ( new SimpleLock( ref this.CritSec_, Lock:true )  )
            {
                // With hr still 0, the record moves to need_report and status 1 is passed, which
                // UpdateGWConfigWithStatus turns into the existing status unless that status is
                // also 1.
                if ( HRESULT.SUCCEEDED( hr ) ) {

                    string smBuildNum = "";

                    Log.WriteInfo( DBG.STATRPT, "StatusReporting: ResolveGatewaySpecifier resolving ({0},{1}) for GWConfig -> {2} successful!", cppPortProtocol, bstrGWSpecifier, smBuildNum );

                    pItem.state = ActiveGatewayConfigState.need_report;

                    hr = 0;

                    UpdateGWConfigWithStatus( 2, bstrGWSpecifier, cppPortProtocol, pItem.config, null, null, 1, null, null );
                }
                else {
                    // failed

                    pItem.consecutiveFailures = pItem.consecutiveFailures + 1;
                    pItem.lastReport = GetStatReportTickCount( ) + ComputeRetryDelay( hr, pItem.consecutiveFailures );

                    UInt32 delay  = ComputeRetryDelay( hr, pItem.consecutiveFailures );
                    pItem.lastReport = GetStatReportTickCount( ) + delay;

                    Log.WriteInfo( DBG.STATRPT, "StatusReporting: UpdateKnownGatewayAddresses resolving ({0},{1}) for GWConfig[{2}] -> failed hr=0x{3:X}, retry in {4} ms",
                                   cppPortProtocol, bstrGWSpecifier, pItem.config.GatewayGUID, hr, delay );

                    UpdateGWConfigWithStatus( 2, bstrGWSpecifier, cppPortProtocol, pItem.config, null, null, hr, null, null );
                }
            }

            return hr;
        }


        /// <summary> Called by via API, reports that the reverse connect failed</summary>
        /// <param name="id"> the id of the Messageserver that reported connection failed </param>
        /// <param name="e"> the error of the failed connection </param>
        public void ProcessMessageServerConnectionError( string id, Exception e)
        {
            using (new SimpleLock(ref CritSec_, Lock:true)) {

                Log.WriteInfo( DBG.STATRPT, "StatusReporting: ProcessMessageServerConnectionError (was: ReverseConnect::OnConnectFailed) reports reverse connect failed for id {0}{1}",
                               id, g_pPendingACTIVEGATEWAY != null ? " (" + g_pPendingACTIVEGATEWAY.stationSpecifier + ")" : "" );

                // The pending record is taken and cleared under the lock, so a later callback
                // cannot attribute another failure to it.
                ActiveGatewayConfig pItem = g_pPendingACTIVEGATEWAY;
                g_pPendingACTIVEGATEWAY = null;

                if (pItem != null) {

                    // In shutdown the record is finished as completed; otherwise it goes back to
                    // not_resolved and is resolved again when its back-off expires.
                    pItem.state = (g_bInShutdownMode) ? ActiveGatewayConfigState.completed : ActiveGatewayConfigState.not_resolved;

                    pItem.consecutiveFailures          = pItem.consecutiveFailures + 1;
                    // The back-off uses a fixed code that ComputeRetryDelay does not list, so it
                    // gets only the failure-count minimum. Example: the 3rd failure gives now +
                    // 60000 and the 10th gives now + 300000.
                    pItem.lastReport = GetStatReportTickCount() + ComputeRetryDelay(-1073430527, pItem.consecutiveFailures);

                    string net_addressToDC = pItem.config.Address;

                    ProtocolAndPort pp = new ProtocolAndPort(pItem.protocol, pItem.port);
                    string cppPortProtocol = pp.ToString();

                    // Action 4 is the connect-result event; the record's config address is passed
                    // as the network address, and the exception's HResult becomes LastStatus.
                    UpdateGWConfigWithStatus(4, pItem.stationSpecifier, cppPortProtocol, pItem.config, null, net_addressToDC, e.HResult, null, null );

                    ProxyCertError pCertError = null;

                    // Only an exception of exactly this type supplies a certificate error; a
                    // subclass would not, because the type is compared for equality.
                    if (e.GetType() == typeof(UntrustedCertificateException)) {
                        pCertError = ((UntrustedCertificateException) e).CertError;
                    }
                    CheckForUpdateOfSSLCertificate(pItem.config, pCertError);
                }
                else
                {
                    Log.WriteError( DBG.STATRPT, "StatusReporting: ProcessMessageServerConnectionError reports no pending gateway config for id {0}", id );
                }

                // Wakes the loop so it can move on to the next record.
                g_hEvent_ReportToGateways.Set();
            }

            // Counted outside the lock as both processed and finished, which balances the started
            // count from StartReverseConnect.
            Interlocked.Increment(ref g_nGatewaysProcessed);
            Interlocked.Increment(ref g_nCreateClientAppFinished);

            Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportSignalAdvancement in OnConnectFailedEx with nGatewaysProcessed = {0}, nCreateClientAppStarted = {1}, nCreateClientAppFinished = {2}",
                           g_nGatewaysProcessed, g_nCreateClientAppStarted, g_nCreateClientAppFinished );

            StatusReportSignalAdvancement();

            // Ends StartReverseConnect's wait; it then returns 0, because the failure has already
            // been recorded here.
            g_hEvent_ConnectionComplete.Set();
        }


        /// <summary>
        /// Called by via API, processes the reverse connect that succeeded to a configured gateway
        /// </summary>
        /// <param name="server"></param>
        /// <returns>always 0</returns>
        public int ProcessNewMessageServerConnection(HostMessageServer server)
        {
           Log.WriteInfo( DBG.STATRPT, "StatusReporting: ProcessNewMessageServerConnection (was: OnReverseConnectSucceeded) reports reverse connect succeeded for {0}", server.CurrentConnection.Station );

            using (SimpleLock critSec_Lock = new SimpleLock(ref CritSec_, Lock:true))
            {
                // Finds the record whose key equals the connection reference exactly; if none
                // matches, no counter or event changes, so StartReverseConnect keeps waiting until
                // its timeout or another signal.
                ActiveGatewayConfig item = KnownGateways_.Find(entry => entry.key == server.CurrentConnection.Reference);

                if (item != null)
                {
                    var peer = server.CurrentConnection.Peer;

                    string strDisplayName = peer.DisplayName;
                    string wksID          = EnsureWorkstationIDPrefix( server.CurrentConnection.Peer.WorkstationID);
                    string userName       = peer.UserName;
                    string strNetAddr     = peer.Address;

                    ProtocolAndPort pp = new ProtocolAndPort(item.protocol, item.port);
                    string cppPortProtocol = pp.ToString();

                    // Records success (0) as a connect result and stores the peer's display name,
                    // address, prefixed workstation id and user name; the prefixed id becomes
                    // GatewayGUID.
                    UpdateGWConfigWithStatus(4, item.stationSpecifier, cppPortProtocol, item.config, strDisplayName, strNetAddr, 0, wksID, userName );

                    // A successful report leaves the record idle, or completed in shutdown, and
                    // resets its failure count and timer.
                    item.state = (g_bInShutdownMode) ? ActiveGatewayConfigState.completed : ActiveGatewayConfigState.idle;

                    item.consecutiveFailures = 0;
                    item.lastReport     = GetStatReportTickCount();

                    // Merges any certificate error the peer accepted into the config, using the
                    // rules in CheckForUpdateOfSSLCertificate.
                    CheckForUpdateOfSSLCertificate(item.config, server.CurrentConnection.Peer.AcceptedCertError);

                    // Records from a non-root context pass their context, workstation id, PIN and
                    // the stealth transience level to the connection's application.
                    if (item.settingsContext != "" && item.settingsContext != "Root")   // we are operating in context of contained settings
                    {

                        server.ApplicationParameters["context"] = item.settingsContext;
                        server.ApplicationParameters["workstationid"] = item.workstationID.ToString();
                        server.ApplicationParameters["hostpin"] = item.hostPIN;
                        server.ApplicationParameters["transience"] = ((uint)HostTransience.Background).ToString();
                    }

                    // Unlocked before the counters and signals, so a woken shutdown waiter can take
                    // the lock at once.
                    critSec_Lock.Unlock();

                    Interlocked.Increment(ref g_nGatewaysProcessed);
                    Interlocked.Increment(ref g_nCreateClientAppFinished);

                    Log.WriteInfo( DBG.STATRPT, "StatusReporting: StatusReportSignalAdvancement in OnReverseConnectSucceededEx with nGatewaysProcessed = {0}, nCreateClientAppStarted = {1}, nCreateClientAppFinished = {2}",
                                   g_nGatewaysProcessed, g_nCreateClientAppStarted, g_nCreateClientAppFinished );

                    StatusReportSignalAdvancement();

                    // once we receive successful connection, let reporting process acknowledge
                    g_hEvent_ConnectionComplete.Set();
                }
            }

            return 0;
        }


        /// <summary>
        /// Starts a reverse connection to a Gateway and waits until it completes, fails or times out.
        /// </summary>
        private int StartReverseConnect( ActiveGatewayConfig pItem, string bstrKey, string bstrProtocol, string bstrGWSpecifier )
        {
            string strApplication = "rev-cHD";
            int    hr             = -2147467259;       // E_FAIL

            ProtocolAndPort pp = new ProtocolAndPort(pItem.protocol, pItem.port);
            string cppPortProtocol = pp.ToString();

            Log.WriteInfo( DBG.STATRPT, "StatusReporting: StartReverseConnect({0}, {1})...", cppPortProtocol, bstrGWSpecifier );

            string strEventDescription = bstrGWSpecifier + " via " + cppPortProtocol;

            Fire_OnStatusReportingProgressEvent( 3, strEventDescription );      // connect to

            // Published before the connection starts, because the failure callback and the first
            // open-connection callback read it.
            g_pPendingACTIVEGATEWAY = pItem;

            // In the two modular modes and in service mode, records not yet in control mode 1 are
            // forced to 1 in both the config and the record.
            if ( pItem.controlMode != 1 ) {
                if ( ( Server.Instance.ServerMode == HostServerMode.TerminalServicesSession ) ||
                      ( Server.Instance.ServerMode == HostServerMode.ModularAlone ) ||
                        ( Server.Instance.ServerMode == HostServerMode.Service      ) ) {

                    Log.WriteInfo( DBG.STATRPT, "StatusReporting: marking GWConfig {0} as controlmodeAlways due to transient mode", pItem.key );

                    pItem.config.ControlModeInternal = pItem.controlMode = 1;
                }
            }

            // Non-root contexts always use the stealth level; the root context uses the host's
            // current transience.
            int transience = ( pItem.settingsContext != "" && pItem.settingsContext != "Root" ) ? (int)HostTransience.Background : (int)status.Transience;

            // Any non-zero transience forces security model 0 unless the record uses model 3.
            if ( transience != 0 ) {
                if ( pItem.securityModel != 3 ) {
                    pItem.config.SecurityModelInternal = pItem.securityModel = 0;
                }
            }

            ProxyCertError certError = pItem.config.CertError;

            try
            {
                HostGatewayAuthenticationProxy authProxy = new HostGatewayAuthenticationProxy( pItem.config );

                // The context's settings are used when the context exists, otherwise the root
                // settings.
                Settings ctxSettings = SettingsContextManager.Instance.GetContext( pItem.settingsContext )?.Settings ?? Settings.Instance;

                // The host's network name template is switched to the context's station name while
                // the connection starts, and the root name is restored after the wait.
                ServerMgr.Instance.SetNetworkNameTemplate( ctxSettings.StationName );

                ServerMgr.Instance.StartReverseConnection( pItem.config.Protocol, pItem.config.Port, strApplication, pItem.config.StationSpecifier, pItem.config.Key, "",
                                                           MediumType.MEDIUM_HOSTDATA_CLIENT, MediumType.MEDIUM_GWDATA_SERVER, 7, authProxy, certError, true, true,
                                                           pItem.workstationID, pItem.hostPIN );

                // Counted only after the connection was issued without an exception; shutdown
                // completion waits until the finished count matches.
                Interlocked.Increment( ref g_nCreateClientAppStarted );

                WaitHandle[] arrWaits = new EventWaitHandle[] { g_hEvent_StopThread, g_hEvent_Shutdown, g_hEvent_ConnectionComplete };

                // Waits up to 300000 ms (5 minutes); index 0 is stop, 1 is shutdown and 2 is
                // connection complete, and a timeout returns WaitHandle.WaitTimeout.
                int dwrc = WaitHandle.WaitAny( arrWaits, 300000 );

                ServerMgr.Instance.SetNetworkNameTemplate( Settings.Instance.StationName );

                // Both the success callback and the failure callback set the completion event and
                // record the status themselves, so 0 is returned without a further update.
                if ( dwrc == 2 ) {      // connection completed
                    return 0;
                }

                // Stop, shutdown or timeout all give this fixed failure code, which is recorded
                // below.
                hr = -1073430522;
            }
            catch ( Exception ex )
            {
                Log.WriteInfo( DBG.STATRPT, "StatusReporting: StartReverseConnect({0}, {1}) caught exception hr={2}", cppPortProtocol, bstrGWSpecifier, ex.HResult );
                ServerMgr.Instance.SetNetworkNameTemplate( Settings.Instance.StationName );
                hr = ex.HResult;
            }

            // Clears the pending record so a late callback is not attributed to it.
            g_pPendingACTIVEGATEWAY = null;

            if ( HRESULT.FAILED( hr ) ) {
                using ( new SimpleLock( ref CritSec_, Lock:true ) ) {
                    // Records the failure as a connect result and signals, so a shutdown waiter
                    // re-checks completion.
                    UpdateGWConfigWithStatus( 4, bstrGWSpecifier, cppPortProtocol, pItem.config, null, null, hr, null, null );
                    StatusReportSignalAdvancement();
                }
            }

            return hr;
        }


        /// <summary>
        /// Sends a status report over the established control connection of a Gateway.
        /// </summary>
        private int SendRpcToGateway( ActiveGatewayConfig pItem, string bstrKey, string bstrProtocol, string bstrGWSpecifier )
        {
            ProtocolAndPort pp = new ProtocolAndPort(pItem.protocol, pItem.port);
            string cppPortProtocol = pp.ToString();

            Log.WriteInfo( DBG.STATRPT, "StatusReporting: SendRpcToGateway({0}, {1}) in context {2}", cppPortProtocol, bstrGWSpecifier, pItem.settingsContext );

            string strEventDescription = bstrGWSpecifier + " via " + cppPortProtocol;

            // Fires the ping event (code 5) before looking up the control connection.
            Fire_OnStatusReportingProgressEvent( 5, strEventDescription );      // ping

            // The control connection is found by the record key; if none exists, the record is set
            // back to need_report and a failure is returned.
            HostMessageServer server = HostMessageServerManager.Instance.FindControlConnectionByReference( bstrKey );

            if ( !(server is null) ) {

                NetworkName networkName = new NetworkName();

                Settings ctxSettings = SettingsContextManager.Instance.GetContext( pItem.settingsContext )?.Settings ?? Settings.Instance;

                // The network name is built from the context's station name template, with macros
                // filled from platform info, the context settings and the host status.
                networkName.SetTemplate( ctxSettings.StationName );

                Server.InitializeMacroSubstitutionMappings( networkName, Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler, ctxSettings, Status.Instance );

                networkName.SetMacroSubstitution( "PROT", bstrProtocol );

                string strAddress = Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler.IPv4Address;
                networkName.SetMacroSubstitution( "ADDR", strAddress );

                string strPort = "";
                ListenerInstance listener = null;
                // PORT is substituted only when a listener exists for the record's protocol;
                // otherwise it is left unsubstituted and logged as empty.
                if ( ServerMgr.Instance.FindListenerByProtocol( ProtocolUtilities.ParseProtocolString( bstrProtocol ), out listener ) ) {
                    strPort = listener.Listener.Port.ToString();
                    networkName.SetMacroSubstitution( "PORT", strPort );
                }

                string strNetworkName = networkName.ToString();

                Log.WriteInfo( DBG.STATRPT, "StatusReporting: SendRpcToGateway computed PROT={0}, PORT={1}, ADDR={2}, PIN={3}, NetworkName={4}, WorkstationID={5}",
                               bstrProtocol, strPort, strAddress, pItem.hostPIN != null ? Misc.HideSecret( pItem.hostPIN ) : "", strNetworkName, pItem.workstationID );

                // The computed network name and the record's workstation id replace the user id on
                // the connection before the call is made.
                server.DirectAccessASF.ReplaceFyiUserID( strNetworkName, pItem.workstationID );

                // The call runs synchronously and its result is returned; the loop treats a
                // failure code by rescheduling the record 60 seconds after its last report.
                return new RpcClient( server, 101 ).Invoke();
            }

            Log.WriteError( DBG.STATRPT, "StatusReporting: SendRpcToGateway Oops! Something went wrong... " );

            // Without a control connection the record waits for another report.
            pItem.state = ActiveGatewayConfigState.need_report;

            return -2147467259;       // E_FAIL
        }


        /// <summary>Updates a Gateway config with the result of a reporting step and raises the progress event.</summary>
        public void UpdateGWConfigWithStatus( int nActionCode, string bstrGWSpecifier, string strProtocolAndPort, GatewayConfig config, string bstrDisplayName, string bstrNetworkAddr, int hr, string bstrWorkstationID, string bstrAuthenticatedIdentity)
        {
            Log.WriteInfo( DBG.STATRPT, "UpdateGWConfigWithStatus(Action:{0}, GWS:{1}, PnP:{2}, Display:{3}, Addr:{4}, Status:{5}, WksID:{6}, Auth:{7})",
                           nActionCode, bstrGWSpecifier, strProtocolAndPort, bstrDisplayName, bstrNetworkAddr, hr, bstrWorkstationID, bstrAuthenticatedIdentity );
            Log.WriteInfo( DBG.STATRPT, "UpdateGWConfigWithStatus(...) updating config GWS:{0}, WksID:{1} with LastStatus {2} in context:{3}",
                           config.StationSpecifier, config.GatewayGUID, config.LastStatus, config.SettingsContext );

            // Null arguments leave the matching config fields unchanged, so callers pass null for
            // values they do not know.
            if (bstrDisplayName != null)
            {
                config.Name = bstrDisplayName;
            }

            if (bstrNetworkAddr != null)
            {
                config.Address = bstrNetworkAddr;
            }

            if (bstrWorkstationID != null)
            {
                config.GatewayGUID = bstrWorkstationID;
            }

            if (bstrAuthenticatedIdentity != null)
            {
                config.AuthenticatedIdentity = bstrAuthenticatedIdentity;
            }

            int oldHr = config.LastStatus;

            // an "initializing" result doesn't overwrite a known status
            if (hr == 1 && oldHr != 1) {
                hr = oldHr;
            }

            config.LastStatus = hr;


            Log.WriteInfo( DBG.STATRPT, "UpdateGWConfigWithStatus(...) updated LastStatus from {0} to {1}", oldHr, hr );

            // LastUpdate is set on every call; LastConnect is set to the same UTC time only when
            // the resulting status is 0.
            config.LastUpdate = DateTime.UtcNow;

            if (hr == 0)
                config.LastConnect = config.LastUpdate;

            // The text has the form "<specifier> via <protocol and port>", adds " at <address>"
            // when an address was given, and ends with " status = 0x" and the hex status.
            string event_description = $"{bstrGWSpecifier} via {strProtocolAndPort}{((bstrNetworkAddr != null)? " at " : "")}{bstrNetworkAddr ?? ""} status = 0x{hr:X}";

            // The action code becomes the progress event code, so 2 is a resolve result and 4 is a
            // connect result.
            Fire_OnStatusReportingProgressEvent(nActionCode, event_description);

            // Every status change recomputes the module state, so the console reflects the new
            // result.
            ReEvaluateStatusReportingModuleState();
        }

        /// <summary>Merges a certificate error reported by a connection into the Gateway config.</summary>
        /// <param name="config">GatewayConfig we will configure if we get a certificate mismatch.</param>
        /// <param name="pICertError">ProxyCertError of the connection, or null.</param>
        public void CheckForUpdateOfSSLCertificate(GatewayConfig config, ProxyCertError pICertError)
        {
            // A missing new error changes nothing; a config without an error simply takes the new
            // one.
            if (pICertError is null)
                return;

            ProxyCertError iCurrentCertError = config.CertError;

            if (iCurrentCertError is null)
            {
                config.CertErrorInternal = pICertError;
                return;
            }

            int dwCertErrorNew = pICertError.Error;
            int dwCertErrorCurrent = iCurrentCertError.Error;

            CertErrorAction certErrorAction_CurrentCertError = iCurrentCertError.Action;

            // For the same certificate, judged by equal thumbprints, a different error keeps the
            // current action and replaces the error; the same error changes nothing.
            if (!(iCurrentCertError.Cert is null) && !(pICertError.Cert is null) && pICertError.Cert.Thumbprint.SequenceEqual(iCurrentCertError.Cert.Thumbprint))
            {
                // The pICertError holds the same cert as the current CertError
                if (dwCertErrorNew != dwCertErrorCurrent)
                {
                    pICertError.Action = certErrorAction_CurrentCertError;   // keep the current action for the new error

                    config.CertErrorInternal = pICertError;
                    return;
                }

                // Same Cert and same Error: nothing to update.
                return;
            }

            // For a different certificate the new error inherits the current action only if that
            // action accepts, otherwise it is set to certReject; the caller's error object is
            // changed and stored.
            if (certErrorAction_CurrentCertError != CertErrorAction.certReject) {
                pICertError.Action = certErrorAction_CurrentCertError;
                config.CertErrorInternal = pICertError;   // Apply the accepting action to CertError
            }
            else
            {
                pICertError.Action = CertErrorAction.certReject;
                config.CertErrorInternal = pICertError;   // Apply certReject to CertError
            }
        }


        private bool IsTimeToStop()
        {
            // Polls with a zero timeout; since the stop event is manual reset, once it is set this
            // stays true.
            return g_hEvent_StopThread.WaitOne(0);
        }

        private int Thread( object reference )
        {
            Log.WriteInfo( DBG.STATRPT, "CStatusReportingThreadClass::Thread starting" );

            // Delays the first pass by 2 seconds after the loop starts.
            System.Threading.Thread.Sleep(2000);

            // Created unlocked and locked and unlocked by hand on each pass, so that step 2 can
            // run its blocking work outside the lock.
            SimpleLock critSec_Lock      = new SimpleLock( ref CritSec_, Lock:false );
            ActionCode eNextAction       = ActionCode.wait;
            int        nGwNdx            = 0;
            string     cppKey            = null;
            string     cppProtocol       = null;
            string     cppGWSpecifier    = null;
            string     cppPortProtocol   = "";
            int        nFailure;
            // Each pass starts at 300000 ms, and due times found while scanning can only lower it.
            UInt32     swSleeptime       = 300000;            // used to guarantee assignment prior to the wait

            Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop: setting Reinitialize event to ensure we do this first time in loop!" );

            // Guarantees that the first pass rebuilds the records from settings.
            g_hEvent_Reinitialize.Set();  // Force immediate Reinitialize state at beginning of thread loop.

            while ( IsTimeToStop() == false) // while not stopped
            {
                Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: take it from the top!", nGwNdx );

                // Initialize some or all of our bookkeeping tables after explicit or detected configuration changes.
                if (g_hEvent_Reinitialize.WaitOne(0) == true) {
                    Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: reinitialize state", nGwNdx );
                    ReinitializeStatusReportingState();
                    // The rebuilt list may differ in order and length, so scanning restarts at the
                    // first record.
                    nGwNdx = 0;
                }

                Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: locking...", nGwNdx );

                // STEP 1 - find the next Gateway that needs action, under the lock

                critSec_Lock.Lock();

                Log.WriteInfo( DBG.STATRPT, "Known Gateways:" );

                // Starting from "Root" means records with an empty context still print a header,
                // since "" differs from "Root".
                string ctx = "Root";
                foreach (ActiveGatewayConfig item in KnownGateways_)
                {
                    if (item.settingsContext != ctx)
                    {
                        ctx = item.settingsContext;
                        Log.WriteInfo( DBG.STATRPT, "[Context: {0}, WorkstationID: {1}, HostPIN: {2}]", ctx.Length>0?ctx:"Root", item.workstationID, item.hostPIN != null ? Misc.HideSecret(item.hostPIN) : "" );
                        Log.WriteInfo( DBG.STATRPT, "{0,-42} {1,-28} {2,-8} {3,-12} {4,-6} {5,-7} {6,-9}", "Gateway", "StationSpecifier", "Protocol", "State", "Active", "Control", "MsgServer" );
                    }
                    Log.WriteInfo( DBG.STATRPT, "{0,-42} {1,-28} {2,-8} {3,-12} {4,-6} {5,-7} {6,-9}", item.config.GatewayGUID, item.stationSpecifier, item.config.ProtocolForSerialization, item.state, item.isConnectionActive, item.isCtrlConnection, item.msgServerKey.ToString() );
                }
                Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: locked. Starting STEP 1 processing...", nGwNdx );

                // Takes the pending interrupt bits; with event 0, records are flagged only if some
                // bits were pending.
                UpdateStatusReportInternal(0);

                eNextAction = ActionCode.wait;

                // The loop sleeps at most 300000 ms (5 minutes) unless woken by an event.
                swSleeptime = 300000; // 5 min maximum  (MAX TIME TO WAIT ON EVENT)

                UInt32   dwNow = GetStatReportTickCount( );

                if ( KnownGateways_.Count() == 0 ) {               // No known gateways
                    // use default sleep time

                    Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: no Gateways in list, nothing to do", nGwNdx );

                    eNextAction = ActionCode.wait;
                    swSleeptime = 300000;

                    nGwNdx = 0; // not found;
                } else {
                    // Scans at most Count records, starting at nGwNdx and wrapping, and stops at
                    // the first one that needs an action. Example: with 3 records and nGwNdx = 2,
                    // the order is 2, 0, 1.
                    for ( int nCount = 0; nCount < KnownGateways_.Count()  &&  eNextAction == ActionCode.wait ; nCount++ ) {

                        // Don't scan off the end of the array on what might be our 2nd or 3rd pass.
                        if (nGwNdx >= KnownGateways_.Count()) {
                            // Wraps the index because previous passes may have moved it past the
                            // end or the list may have shrunk.
                            nGwNdx = 0;
                        }

                        ActiveGatewayConfig item = KnownGateways_[nGwNdx];

                        cppKey                   = item.key;
                        cppProtocol              = item.protocol;
                        cppGWSpecifier           = item.stationSpecifier;

                        ProtocolAndPort pp = new ProtocolAndPort(item.protocol, item.port);
                        cppPortProtocol = pp.ToString();

                        // Records missing a key, protocol or specifier are made idle and counted
                        // as processed, so they do not block shutdown completion.
                        if ( cppKey == null  ||  cppKey.Length == 0  ||  cppProtocol == null  ||  cppProtocol.Length == 0  ||  cppGWSpecifier == null  ||  cppGWSpecifier.Length == 0 ) {
                            Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: GWConfig[{1}] invalid - NULL strings, marking as idle, going to next item (State={2}, dwLastReport={3})",
                                           nGwNdx, item.config.GatewayGUID, item.state, item.lastReport );
                            
                            item.state        = ActiveGatewayConfigState.idle;
                            item.lastReport   = dwNow;

                            Interlocked.Increment(ref g_nGatewaysProcessed);

                            ++nGwNdx;
                            item = null;

                        } else {

                            // STEP 1.1 --- Handle idling Gateways: See if they've been idle for long enough to report

                            if ( item.state == ActiveGatewayConfigState.idle ) {

                                UInt32 dwTimeToReportAfterIdle = GetTimeToReportAfterIdle();

                                // An idle record is re-reported only if the interval is non-zero,
                                // it has no control connection, pending message server or active
                                // connection, and the interval has passed. Example: an interval of
                                // 43200000 with lastReport 1000 is due once now reaches 43201000.
                                if ( dwTimeToReportAfterIdle > 0  &&  !item.isCtrlConnection  &&  item.msgServerKey == Guid.Empty  &&  !item.isConnectionActive  &&
                                      TICK_COMPARE(dwNow, item.lastReport + dwTimeToReportAfterIdle) >= 0 ) {
                                    Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: {1} was idle, but exceeded idle time, so needs status report (dwNow={2}; dwLastReport={3}; dwTimeToReportAfterIdle={4}",
                                                   nGwNdx, item.stationSpecifier, dwNow, item.lastReport, dwTimeToReportAfterIdle );
                                    // The state tests below run in sequence on the same record, so
                                    // a record moved to need_report here is handled by STEP 1.3 in
                                    // the same pass.
                                    item.state = ActiveGatewayConfigState.need_report;
                                }
                                else
                                {
                                    Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: {1} is idle (dwNow={2}; dwLastReport={3}; dwTimeToReportAfterIdle={4}; isCtrlConn={5}; isConnActive={6})",
                                                   nGwNdx, item.stationSpecifier, dwNow, item.lastReport, dwTimeToReportAfterIdle, item.isCtrlConnection, item.isConnectionActive );
                                }
                            }

                            // STEP 1.2 - Handle unresolved Gateways: Attempt another resolution if we're past our reporting interval

                            if ( item.state == ActiveGatewayConfigState.not_resolved ) {

                                // In shutdown, unresolved records are not resolved; they are
                                // completed and counted, and the wait is capped at 30 seconds.
                                if ( g_bInShutdownMode ) {
                                    item.state       = ActiveGatewayConfigState.completed;
                                    Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: GWConfig[{1}] not resolved; in ShutdownMode, marking as complete (State={2}, dwLastReport={3})",
                                                   nGwNdx, item.config.GatewayGUID, item.state, item.lastReport );

                                    Interlocked.Increment(ref g_nGatewaysProcessed);
                                    StatusReportSignalAdvancement();

                                    swSleeptime = Math.Min( swSleeptime, 30000 );    // never wait more than 30 seconds
                                } else {

                                    // Due records are resolved in step 2; otherwise the wait is
                                    // lowered to the time remaining. Example: a lastReport 15000
                                    // ms ahead caps the wait at 15000 ms.
                                    if ( TICK_COMPARE(dwNow, item.lastReport) >= 0 ) {
                                        eNextAction   = ActionCode.resolvespecifier;
                                        Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: need RESOLVE for GWConfig[{1}]", nGwNdx, item.config.GatewayGUID );

                                        break;
                                    } else {
                                        // not waiting long enough, skip processing
                                        Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: {1} is not resolved, but must wait {2} ms", nGwNdx, item.config.GatewayGUID, item.lastReport-dwNow );

                                        swSleeptime = Math.Min( swSleeptime, item.lastReport - dwNow );
                                    }
                                }
                            }

                            // STEP 1.3 - Handle Gateways to report config for
                            if ( item.state == ActiveGatewayConfigState.need_report ) {

                                int nMatchItem = -1;
                                // The outcome decides the action: 3 drops this record's control
                                // connection, 2 copies the earlier record's result, 1 postpones,
                                // and 0 proceeds.
                                int retry = CheckForEarlierDuplicateGatewayConfig( item, nGwNdx, out nMatchItem );

                                if ( retry == 3 ) {     // drop the old control connection

                                    eNextAction = ActionCode.dropcontrolconnection;
                                    // The record settles before the drop, so it is not acted on
                                    // again until flagged or due.
                                    item.state = g_bInShutdownMode ? ActiveGatewayConfigState.completed : ActiveGatewayConfigState.idle;
                                    item.lastReport = dwNow;
 
                                    Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: need to drop existing control connection for GWConfig[1]", nGwNdx, item.config.GatewayGUID );

                                    break;
                                }

                                if ( retry == 2 ) {                                    // mark as complete

                                    if ( g_bInShutdownMode ) {
                                        Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: GWConfig[{1}] now COMPLETED, earlier GWConfig loop[{2}] handled this GWS", nGwNdx, item.config.GatewayGUID, nMatchItem );
                                        item.state = ActiveGatewayConfigState.completed;
                                    } else {
                                        Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: GWConfig[{1}] now IDLE, earlier GWConfig loop[{2}] handled this GWS", nGwNdx, item.config.GatewayGUID, nMatchItem );
                                        item.state = ActiveGatewayConfigState.idle;
                                    }

                                    item.lastReport = dwNow;

                                    // The name and address come from the earlier record that
                                    // handles this gateway, and success (0) is recorded for this
                                    // one.
                                    var dspname = nMatchItem >= 0 ? KnownGateways_[nMatchItem].config.Name : item.config.Name;
                                    var netaddr = nMatchItem >= 0 ? KnownGateways_[nMatchItem].config.Address : item.config.Address;

                                    UpdateGWConfigWithStatus( 4,
                                                              cppGWSpecifier, cppPortProtocol, item.config,
                                                              dspname, netaddr, 0, null, null );
                                    Interlocked.Increment(ref g_nGatewaysProcessed);

                                    StatusReportSignalAdvancement();

                                    ++nGwNdx;
                                    item = null;

                                    continue;
                                }

                                if ( retry == 1 ) {                                    // wait for a while, try item later
                                    Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: GWConfig[{1}] needs status report, but earlier GWConfig is processing", nGwNdx, item.config.GatewayGUID );

                                    // Postponed records are checked again within 60 seconds.
                                    swSleeptime    = Math.Min( swSleeptime, 60*1000 );
                                    ++nGwNdx;
                                    item = null;

                                    continue;
                                }

                                // Failed records are skipped at shutdown but still counted as
                                // processed, so the shutdown wait is not held up by them.
                                if ( CheckForSkipGatewayConfigAtShutdown( item, nGwNdx ) ) {
                                        Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: GWConfig[{1}] now IDLE, skipped at shutdown due to previous error", nGwNdx, item.config.GatewayGUID );
                                        item.state = ActiveGatewayConfigState.idle;
                                        Interlocked.Increment(ref g_nGatewaysProcessed);
                                        StatusReportSignalAdvancement();

                                        ++nGwNdx;
                                        item = null;

                                        continue;
                                }

                                // Acts only if there is no pending message server or the record
                                // has a control connection; in shutdown mode the due time is
                                // ignored.
                                if ( item.msgServerKey == Guid.Empty  ||  item.isCtrlConnection ) {  // only do this if there is no pending connection on this item
                                    if ( TICK_COMPARE(dwNow, item.lastReport) >= 0  ||  g_bInShutdownMode ) {

                                        if ( item.isCtrlConnection ) {                      // Use established Control Connection for RPC reports instead
                                            eNextAction = ActionCode.rpctogws;
                                            // The state is set before the call; if the call fails,
                                            // step 2 puts the record back to need_report 60
                                            // seconds after this lastReport.
                                            item.state  = g_bInShutdownMode ? ActiveGatewayConfigState.completed : ActiveGatewayConfigState.idle;
                                            item.lastReport = dwNow;

                                            Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: need RPC-REPORT for GWConfig[{1}]", nGwNdx, item.config.GatewayGUID );

                                            break;
                                        }
                                        else {
                                            eNextAction = ActionCode.reverseconnect;
                                            // The record is idle even in shutdown; completion is
                                            // counted by the connection callbacks through the
                                            // processed and finished counters.
                                            item.state  = ActiveGatewayConfigState.idle;
                                            item.lastReport = dwNow;

                                            Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: need REVERSECONNECT for GWConfig[{1}]", nGwNdx, item.config.GatewayGUID );

                                            break;
                                        }
                                    }
                                }

                                // not waiting long enough, skip processing
                                Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: GWConfig[{1}] needs status report, but must wait {2} ms", nGwNdx, item.config.GatewayGUID, item.lastReport-dwNow );

                                // The difference wraps when the record is overdue but blocked, for
                                // example when lastReport is 1000 ms in the past, and Math.Min
                                // then caps the wait at the current limit.
                                swSleeptime = Math.Min( swSleeptime, item.lastReport - dwNow );
                            }

                            if ( item.state == ActiveGatewayConfigState.completed ) {

                                Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: GWConfig[{1}] completed, going to next item (State={2}, dwLastReport={3})",
                                               nGwNdx, item.config.GatewayGUID, item.state, item.lastReport );

                                // Completed records cap the wait at 30 seconds so the loop keeps
                                // waking while shutdown reporting runs.
                                swSleeptime = Math.Min( swSleeptime, 30000 );    // never wait more than 30 seconds

                                ++nGwNdx;
                                item = null;

                            } else {

                                Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: GWConfig[{1}] idle OR not actionable, going to next item (State={2}, IsCtrlConn={3}, MsgServer={4}, dwLastReport={5}, dwNow-dwLast={6})",
                                               nGwNdx, item.config.GatewayGUID, item.state, item.isCtrlConnection, item.msgServerKey.ToString(), item.lastReport, dwNow-item.lastReport );

                                ++nGwNdx;
                                item = null;

                                if (g_bInShutdownMode) 
                                    Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop: in Shutdown mode, nGatewaysProcessed = {0}, nCreateClientAppStarted = {1}, nCreateClientAppFinished = {2}",
                                                   g_nGatewaysProcessed, g_nCreateClientAppStarted, g_nCreateClientAppFinished );
                            }
                        }
                    }
                }

                // The lock is released before step 2 because reverse connections can block for up
                // to 5 minutes and the callbacks need the lock.
                critSec_Lock.Unlock();

                // STEP 2 - act on the Gateway found in step 1, outside the lock
                Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: Processing Step 2...", nGwNdx );

                switch( eNextAction ) {

                case ActionCode.dropcontrolconnection:
                              Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: drop existing control connection for GWConfig[{1}] spec={2} via {3}",
                                             nGwNdx, KnownGateways_[nGwNdx].config.GatewayGUID, cppGWSpecifier, cppPortProtocol );

                              Guid cli = Guid.Empty;
                              // Locks only briefly to read the message server id; the connection
                              // is stopped without the lock held.
                              critSec_Lock.Lock();

                              cli = KnownGateways_[nGwNdx].msgServerKey;

                              critSec_Lock.Unlock();

                              HostMessageServerManager.Instance.StopMatchingControlConnectionsById( cli, StopAction.StopNow );

                              nGwNdx++;

                              break;

                case ActionCode.resolvespecifier:
                              Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: resolve GWSpecifier spec={1}", nGwNdx, cppGWSpecifier );

                              // ResolveGatewaySpecifier sets the record's state itself, so the
                              // loop only advances the index here.
                              nFailure = ResolveGatewaySpecifier( KnownGateways_[nGwNdx], cppKey, cppProtocol, cppGWSpecifier);

                              nGwNdx++;
                              break;

                case ActionCode.reverseconnect:

                              Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: start Reverse Connection spec={1} via {2}", nGwNdx, cppGWSpecifier, cppProtocol );
                              // Blocks until a connection callback, stop, shutdown or the 5-minute
                              // timeout.
                              nFailure = StartReverseConnect( KnownGateways_[nGwNdx], cppKey, cppProtocol, cppGWSpecifier);

                              nGwNdx++;
                              break;

                case ActionCode.rpctogws:
                              Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: send RPC StatusRequest spec={1} via {2}", nGwNdx, cppGWSpecifier, cppProtocol );
                              nFailure = SendRpcToGateway( KnownGateways_[nGwNdx], cppKey, cppProtocol, cppGWSpecifier);

                              // A failed status call puts the record back to need_report due 60
                              // seconds after the lastReport set in step 1.
                              if (HRESULT.FAILED(nFailure))  // try again later
                              {
                                  Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: send RPC StatusRequest spec={1} FAILED hr=0x{2:X}", nGwNdx, cppGWSpecifier, nFailure );
                                  KnownGateways_[nGwNdx].state = ActiveGatewayConfigState.need_report;
                                  KnownGateways_[nGwNdx].lastReport = KnownGateways_[nGwNdx].lastReport + 60 * 1000;
                              }

                              nGwNdx++;
                              break;

                case ActionCode.wait:
                              Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: wait for event (up to {1} ms)", nGwNdx, swSleeptime );
                              // Fires an idle event, which is dropped if the previous event was
                              // also idle.
                              Fire_OnStatusReportingProgressEvent( 0, "");
                            int dwrc;
                            WaitHandle[] arrWaits = new EventWaitHandle[] { g_hEvent_StopThread, g_hEvent_Shutdown, g_hEvent_ReportToGateways, g_hEvent_Reinitialize };

                            // Index 0 is stop, 1 is shutdown, 2 is report and 3 is reinitialize; a
                            // timeout after swSleeptime returns WaitHandle.WaitTimeout.
                            dwrc = WaitHandle.WaitAny(arrWaits, (int)swSleeptime);

                              if ( dwrc == 3 ) {
                                Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop: woke up for Reinitialize!" );

                                  // Waking consumed the auto-reset reinitialize event, so it is
                                  // set again for the check at the top of the loop.
                                  this.g_hEvent_Reinitialize.Set();           // the wait consumed the auto-reset event, set it again for the top of the loop
                              }
                              else
                              {
                                  var state = (dwrc == 0) ? "StopThread" : (dwrc == 1)? "Shutdown" : (dwrc == 2) ? "ReportToGateways" : (dwrc == WaitHandle.WaitTimeout) ? "Timeout" : string.Format( "dwrc={0} [0x{1:X}]", dwrc, dwrc );

                                  Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop: woke up for {0}", state );
                              }
                              // Any wake-up restarts scanning at the first record.
                              nGwNdx = 0;  // start again with the first Gateway
                              break;

                } // end STEP 2

                // The best connect parameters are republished after every pass, including after
                // waits.
                UpdateSharedMemoryWithBestInfo();
                Log.WriteInfo( DBG.STATRPT, "StatusReporting Thread loop[{0}]: Bottom of loop.  Returning to top...", nGwNdx );
            }

            // On exit the records are emptied and every connection they hold is dropped, and the
            // module state is recomputed for zero gateways.
            UpdateGatewayDatabase(false);

            Log.WriteInfo( DBG.STATRPT, "CStatusReportingThreadClass::Thread exiting" );

            return 0;
        }

        #endregion

        private InstanceLogger Log
        {
            get
            {
                // Created on first use and wrapping Debug.Log with this instance; static methods
                // write to Debug.Log directly instead.
                if (instanceLogger is null)
                {
                    instanceLogger = new InstanceLogger(Debug.Log, this);
                }

                return instanceLogger;
            }
        }

    }
}
