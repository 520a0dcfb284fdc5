/*
 * Holds one shared record of a session host's live status, reached through the lazily created
 * Instance. Each setter takes the critical section and compares the new value with the stored one.
 * Only a real change is stored, and only then is the lock released and StatusChanged raised with a
 * StatusID cast to int. Getters read the fields without locking. Transience must be assigned
 * before InitTransientHostRecordingGUID, which maps it to a fixed GUID. TransientRecordingID then
 * formats that GUID, and DeinitTransientHostRecordingGUID clears it.
 */
using Proxy.Mono.Common.Host;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxPlatformInfo;
using Proxy.Mono.Transport.MsgServer;
using System;

namespace Proxy.Mono.Host.PhSettings
{
    public class Status
    {
        /// <summary>
        /// Built on the first read of Instance. ResetInstance clears it, so the next read builds a
        /// fresh object with constructor defaults and no subscribers.
        /// </summary>
        private static Status instance = null;
        /// <summary>
        /// Guards the stored fields in every setter. It is passed by ref to SimpleLock, so each
        /// using block works on this one shared critical section.
        /// </summary>
        private PrxCriticalSection CritSec_;

        /// <summary>
        /// Listeners get the StatusID as a plain int and must read the property they care about to
        /// learn the new value.
        /// </summary>
        public delegate void OnStatusChanged(int ID);

        public event OnStatusChanged StatusChanged;

        public static Status Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Status();
                }

                return instance;
            }
        }

        /// <summary>
        /// Handlers attached to the old object stay there. They hear nothing from the object that
        /// Instance builds next, so listeners have to subscribe again after a reset.
        /// </summary>
        public static void ResetInstance()
        {
            instance = null;
        }

        /// <summary>
        /// With the GUID left empty, TransientRecordingID returns an empty string until
        /// InitTransientHostRecordingGUID picks a value. Because the context starts as an empty
        /// string, assigning one later raises no event.
        /// </summary>
        private Status ()
        {
            CritSec_ = new PrxCriticalSection();
            m_State = HostState.stateNotRunning;
            m_StatusReportingState = StatusReportingModuleState.initializing;
            m_IconState = IconState.iconNone;
            m_SessionID = 0;
            m_Transience = HostTransience.hostNormal;
            m_TransientRecordingID = System.Guid.Empty;
            m_ConnectedContext = "";
        }

        /// <summary>
        /// Only forwards the directory to StatusDataset. Status keeps no reference to it, so this
        /// can run before or after any property is set.
        /// </summary>
        public void Init(
            DbDirectory directory)
        {
            StatusDataset.Init(directory);
        }

        #region Host Settings
        private HostState m_State;
        private string m_ConnectedContext;
        private IconState m_IconState;
        private StatusReportingModuleState m_StatusReportingState;
        private HostTransience m_Transience;
        private System.Guid m_TransientRecordingID;
        /// <summary>
        /// Starts as an empty string, so assigning one raises no event. ConnectName and the other
        /// string fields start null, so their first assignment of an empty string does notify,
        /// since an empty string does not equal null.
        /// </summary>
        private string m_User = "";
        private int m_SessionID;
        private string m_ConnectName;
        private string m_ConnectProtocol;
        private string m_ConnectAddress;
        private string m_DisplayName;
        private string m_AuthenticatedName;
        private string m_AuthPackageName;
        private bool m_IsGatewayBasedConnection;
        private string m_ClientWorkstationID;
        private string m_ClientProcessID;
        private string m_ApplicationID;

        public HostState State
        {
            get
            {
                return m_State;
            }
            set
            {
                // Every setter uses the same pattern. It locks, compares, stores, and calls Unlock
                // explicitly before notifying, so event handlers run without the critical section
                // held.
                using (var lck = new SimpleLock(ref CritSec_, true))
                {
                    // An equal value returns without storing or notifying. Assigning Loaded right
                    // after construction therefore raises nothing.
                    if (value != m_State)
                    {
                        m_State = value;
                        lck.Unlock();
                        NotifyStatusChanged(StatusID.DID_CMN_IHT_RUNSTATE);
                    }
                }
            }
        }

        public string ConnectedContext
        {
            get
            {
                return m_ConnectedContext;
            }
            set
            {
                using (var lck = new SimpleLock(ref CritSec_, true))
                {
                    if (value != m_ConnectedContext)
                    {
                        m_ConnectedContext = value;
                        lck.Unlock();
                        // Raises the same ID as State, so a listener receiving
                        // DID_CMN_IHT_RUNSTATE cannot tell which of the two changed. It has to
                        // reread both.
                        NotifyStatusChanged(StatusID.DID_CMN_IHT_RUNSTATE);
                    }
                }
            }
        }

        public IconState IconState
        {
            get
            {
                return m_IconState;
            }
            set
            {
                using (var lck = new SimpleLock(ref CritSec_, true))
                {
                    if (value != m_IconState)
                    {
                        m_IconState = value;
                        lck.Unlock();
                        // Tray icon changes get their own ID, separate from the run state.
                        NotifyStatusChanged(StatusID.DID_CMN_IHT_TRAYICONSTATE);
                    }
                }
            }
        }

        public StatusReportingModuleState StatusReportingState
        {
            get
            {
                return m_StatusReportingState;
            }
            set
            {
                using (var lck = new SimpleLock(ref CritSec_, true))
                {
                    // Compared as enum values, so reassigning the current module state, such as
                    // Disconnected at start, raises no event.
                    if (value != m_StatusReportingState)
                    {
                        m_StatusReportingState = value;
                        lck.Unlock();
                        NotifyStatusChanged(StatusID.DID_CMN_IHT9_STATUSREPORTINGSTATE);
                    }
                }
            }
        }

        /// <summary>
        /// Read live from Global.Handler on every call. With no setter, StatusChanged is never
        /// raised for the session id.
        /// </summary>
        public int SessionID
        {
            get
            {
                return Global.Handler.SessionId;
            }
        }

        public string User
        {
            get
            {
                return m_User;
            }
            set
            {
                using (var lck = new SimpleLock(ref CritSec_, true))
                {
                    // String != compares contents, not references. A new string with the same
                    // characters as m_User counts as unchanged.
                    if (value != m_User)
                    {
                        m_User = value;
                        lck.Unlock();
                        NotifyStatusChanged(StatusID.DID_CMN_IHT2_USER);
                    }
                }
            }
        }

        public string ConnectName
        {
            get
            {
                return m_ConnectName;
            }
            set
            {
                using (var lck = new SimpleLock(ref CritSec_, true))
                {
                    if (value != m_ConnectName)
                    {
                        m_ConnectName = value;
                        lck.Unlock();
                        NotifyStatusChanged(StatusID.DID_CMN_IHT_CONNECTNAME);
                    }
                }
            }
        }

        public string ConnectProtocol
        {
            get
            {
                return m_ConnectProtocol;
            }
            set
            {
                using (var lck = new SimpleLock(ref CritSec_, true))
                {
                    if (value != m_ConnectProtocol)
                    {
                        m_ConnectProtocol = value;
                        lck.Unlock();
                        NotifyStatusChanged(StatusID.DID_CMN_IHT_CONNECTPROTOCOL);
                    }
                }
            }
        }

        public string ConnectAddress
        {
            get
            {
                return m_ConnectAddress;
            }
            set
            {
                using (var lck = new SimpleLock(ref CritSec_, true))
                {
                    if (value != m_ConnectAddress)
                    {
                        m_ConnectAddress = value;
                        lck.Unlock();
                        NotifyStatusChanged(StatusID.DID_CMN_IHT_CONNECTADDRESS);
                    }
                }
            }
        }

        public string DisplayName
        {
            get
            {
                return m_DisplayName;
            }
            set
            {
                using (var lck = new SimpleLock(ref CritSec_, true))
                {
                    if (value != m_DisplayName)
                    {
                        m_DisplayName = value;
                        lck.Unlock();
                        NotifyStatusChanged(StatusID.DID_CMN_IHT7_DISPLAYNAME);
                    }
                }
            }
        }

        public string AuthenticatedName
        {
            get
            {
                return m_AuthenticatedName;
            }
            set
            {
                using (var lck = new SimpleLock(ref CritSec_, true))
                {
                    if (value != m_AuthenticatedName)
                    {
                        m_AuthenticatedName = value;
                        lck.Unlock();
                        NotifyStatusChanged(StatusID.DID_CMN_IHT7_AUTHENTICATED);
                    }
                }
            }
        }

        public string AuthPackageName
        {
            get
            {
                return m_AuthPackageName;
            }
            set
            {
                using (var lck = new SimpleLock(ref CritSec_, true))
                {
                    if (value != m_AuthPackageName)
                    {
                        m_AuthPackageName = value;
                        lck.Unlock();
                        NotifyStatusChanged(StatusID.DID_CMN_IHT7_AUTHPACKAGENAME);
                    }
                }
            }
        }

        public bool IsGatewayBasedConnection
        {
            get
            {
                return m_IsGatewayBasedConnection;
            }
            set
            {
                using (var lck = new SimpleLock(ref CritSec_, true))
                {
                    // For a bool, only a true/false flip notifies. The field starts false, so
                    // first assigning false is silent.
                    if (value != m_IsGatewayBasedConnection)
                    {
                        m_IsGatewayBasedConnection = value;
                        lck.Unlock();
                        NotifyStatusChanged(StatusID.DID_CMN_IHT8_ISGATEWAYBASED);
                    }
                }
            }
        }

        public string ClientWorkstationID
        {
            get
            {
                return m_ClientWorkstationID;
            }
            set
            {
                using (var lck = new SimpleLock(ref CritSec_, true))
                {
                    // Client workstation, process and application ids each raise their own
                    // DID_CMN_IHT8 ID, so a listener can react to just one of them.
                    if (value != m_ClientWorkstationID)
                    {
                        m_ClientWorkstationID = value;
                        lck.Unlock();
                        NotifyStatusChanged(StatusID.DID_CMN_IHT8_CLIENTWORKSTATIONID);
                    }
                }
            }
        }

        public string ClientProcessID
        {
            get
            {
                return m_ClientProcessID;
            }
            set
            {
                using (var lck = new SimpleLock(ref CritSec_, true))
                {
                    if (value != m_ClientProcessID)
                    {
                        m_ClientProcessID = value;
                        lck.Unlock();
                        NotifyStatusChanged(StatusID.DID_CMN_IHT8_CLIENTPROCESSID);
                    }
                }
            }
        }

        public string ApplicationID
        {
            get
            {
                return m_ApplicationID;
            }
            set
            {
                using (var lck = new SimpleLock(ref CritSec_, true))
                {
                    if (value != m_ApplicationID)
                    {
                        m_ApplicationID = value;
                        lck.Unlock();
                        NotifyStatusChanged(StatusID.DID_CMN_IHT8_APPLICATIONID);
                    }
                }
            }
        }


        /// <summary>
        /// Stores without the lock and raises no event. The recording GUID does not follow it by
        /// itself. If Transience is set to Background and Init is called, then Transience is set to
        /// UI, the Background GUID stays until InitTransientHostRecordingGUID is called again.
        /// </summary>
        public HostTransience Transience
        {
            get
            {
                return m_Transience;
            }
            set
            {
                m_Transience = value;
            }
        }

        /// <summary>
        /// Public, so callers can announce an ID even when no setter here changed. With no
        /// subscribers it does nothing. Handlers run synchronously on the caller's thread in
        /// subscription order. An exception from one skips the rest and propagates out of the
        /// setter that triggered it.
        /// </summary>
        public void NotifyStatusChanged(StatusID ID)
        {
            if (this.StatusChanged != null)
            {
                this.StatusChanged((Int32)ID);
            }
        }

        /// <summary>
        /// Reads the current m_Transience and overwrites the recording GUID without locking or
        /// notifying. Background and WebDeepLink share one GUID, and Permanent resets it to empty.
        /// </summary>
        public void InitTransientHostRecordingGUID()
        {
            switch (m_Transience)
            {
                case HostTransience.hostNormal:
                    m_TransientRecordingID = Guid.Empty;
                    break;

                case HostTransience.Background:
                case HostTransience.WebDeepLink:
                    m_TransientRecordingID = Guid.Parse("{5C11BD80-CFAA-11DE-847B-005056C00008}");
                    break;

                case HostTransience.UI:
                    m_TransientRecordingID = Guid.Parse("{5C11BD81-CFAA-11DE-847B-005056C00008}");
                    break;

                case HostTransience.MetadataOnly:
                    m_TransientRecordingID = Guid.Parse("{5C11BD94-CFAA-11DE-847B-005056C00008}");
                    break;

                // An unknown transience is only logged. The previous GUID is left as it was, so an
                // earlier value stays in effect.
                default:
                    Log.WriteError("InitTransientHostRecordingGUID invalid transience {0}", m_Transience);
                    break;
            }
        }

        /// <summary>
        /// After this, TransientRecordingID returns an empty string until the next
        /// InitTransientHostRecordingGUID.
        /// </summary>
        public void DeinitTransientHostRecordingGUID()
        {
            m_TransientRecordingID = Guid.Empty;
        }

        public string TransientRecordingID
        {
            get
            {
                // An empty GUID, for a permanent host or after Deinit, yields an empty string
                // rather than a formatted zero GUID.
                if (m_TransientRecordingID != Guid.Empty)
                {
                    // The doubled braces produce literal braces. Guid.ToString gives the lowercase
                    // hyphenated 36-character form, so the result is w= followed by that text
                    // wrapped in braces.
                    return $"w={{{m_TransientRecordingID.ToString()}}}";
                }
                else
                {
                    return "";
                }
            }
        }
        
        #endregion Host Settings

        #region Logging

        /// <summary>
        /// Created on first use by the Log property, so a Status that never logs never builds a
        /// logger.
        /// </summary>
        private InstanceLogger instanceLogger;

        private InstanceLogger Log
        {
            get
            {
                if (this.instanceLogger == null)
                {
                    // Binds the logger to Debug.Log and to this object, so errors such as an
                    // invalid transience are logged against this instance.
                    this.instanceLogger = new InstanceLogger(Debug.Log, this);
                }

                return this.instanceLogger;
            }
        }
        #endregion // Logging
    }
}
