/*
 * Keeps the host's named settings contexts in a process-wide list and stores them as JSON. Each
 * SettingsContext holds a context name, a workstation ID, a host PIN and an optional Settings
 * object, and writes that Settings as a nested JSON string. SettingsContextManager builds contexts
 * through LoadSettingsContext, either from its own Deserialize or from direct calls. Each stored
 * context replaces the current first entry and raises Added and Deleted events. A Settings change
 * flows up through its context to the manager's SettingsContextChanged event. The manager's own
 * methods take the m_crit critical section around list access.
 */
using System;
using System.Linq;
using System.Json;
using System.Collections.Generic;

using Proxy.Mono.Common;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Common.Host;

namespace Proxy.Mono.Host.PhSettings
{
    /// <summary>
    /// Event payload naming the affected context and, for per-setting changes, the SettingsID; the
    /// manager's add and delete events leave ID at its default newFile.
    /// </summary>
    public class SettingsContextChangedEventArgs : EventArgs
    {
        public SettingsContext SettingsContext;
        public SettingsID ID;
        public SettingsContextChangedEventArgs(SettingsContext settingsContext, SettingsID DISPID = SettingsID.newFile)
        {
            SettingsContext = settingsContext;
            ID = DISPID;
        }
    }

    /// <summary>
    /// One named context with its workstation identity, host PIN and Settings; Settings stays null
    /// when the context is loaded without JSON.
    /// </summary>
    public class SettingsContext : IPersistJson
    {
        /// <summary>
        /// Raised by OnSettingsChanged; the manager subscribes only while the context has Settings
        /// and sits in its list.
        /// </summary>
        public event EventHandler<SettingsContextChangedEventArgs> SettingsContextChanged;

        public string Context;
        public string WorkstationID;
        public string HostPIN;
        public Settings Settings;

        public string Serialize()
        {
            var jo = new JsonObject();
            Serialize(jo);
            return jo.ToString();
        }

        /// <summary>
        /// Settings is written as its own serialized string under "settings", not as a nested
        /// object, so Deserialize reads it back with GetJsonString.
        /// </summary>
        private void Serialize(JsonObject jo)
        {
            JsonObjectHelper.SetJsonString(jo, "context", Context);
            JsonObjectHelper.SetJsonString(jo, "workstationid", WorkstationID);
            JsonObjectHelper.SetJsonString(jo, "hostpin", HostPIN);
            JsonObjectHelper.SetJsonString(jo, "settings", Settings?.Serialize());
        }

        /// <summary>
        /// Same four keys as Serialize, but it returns the JsonObject itself and fills "settings"
        /// from the internal form for this Context, passing Server through.
        /// </summary>
        public JsonObject SerializeInternal(bool Server)
        {
            var jo = new JsonObject();
            JsonObjectHelper.SetJsonString(jo, "context", Context);
            JsonObjectHelper.SetJsonString(jo, "workstationid", WorkstationID);
            JsonObjectHelper.SetJsonString(jo, "hostpin", HostPIN);
            JsonObjectHelper.SetJsonString(jo, "settings", Settings?.SerializeInternal(Context, Server));
            return jo;
        }

        /// <summary>
        /// The fallback arguments are evaluated on every call, so a new GUID and PIN are generated
        /// even when the keys exist and then discarded. An empty settings string leaves the current
        /// Settings untouched; otherwise a new Settings is loaded and then given this context's ID
        /// and PIN.
        /// </summary>
        public void Deserialize(string json)
        {
            var jr = JsonValue.Parse(json);

            if (jr.JsonType != JsonType.Object)
                throw new Exception("SettingsContext.Deserialize: No root object.");

            Context       = JsonObjectHelper.GetJsonString((JsonObject)jr, "context", "");
            WorkstationID = JsonObjectHelper.GetJsonString((JsonObject)jr, "workstationid", Guid.NewGuid().ToString());
            HostPIN       = JsonObjectHelper.GetJsonString((JsonObject)jr, "hostpin", Utility.PrxConfig.WorkstationConfig.NewPIN());
            var settings  = JsonObjectHelper.GetJsonString((JsonObject)jr, "settings", "");

            if (settings != null && settings.Length > 0)
            {
                Settings = new Settings();
                Settings.Deserialize(settings);
                Settings.InitWorkstationID(WorkstationID);
                Settings.InitHostPIN(HostPIN);
            }
        }

        /// <summary>
        /// The manager attaches this to Settings.SettingsChangedOccasionally; it casts the int to
        /// SettingsID and re-raises it with this context as both sender and payload.
        /// </summary>
        public void OnSettingsChanged(int ID)
        {
            SettingsContextChanged?.Invoke(this, new SettingsContextChangedEventArgs(this, (SettingsID)ID));
        }
    }

    /// <summary>
    /// The manager is itself a List, so callers of its inherited List members bypass m_crit, while
    /// its own methods lock it.
    /// </summary>
    public class SettingsContextManager : List<SettingsContext>, IPersistJson
    {
        private static object instanceLock_ = new object();
        private static SettingsContextManager instance_;
        /// <summary>
        /// Double-checked creation: the unlocked test skips the lock once the instance exists, and
        /// the locked test stops two first callers from each creating a manager.
        /// </summary>
        public static SettingsContextManager Instance
        {
            get
            {
                if (instance_ is null)
                {
                    lock (instanceLock_)
                    {
                        if (instance_ is null)
                        {
                            instance_ = new SettingsContextManager();
                        }
                    }
                }
                return instance_;
            }
        }

        public event EventHandler<SettingsContextChangedEventArgs> SettingsContextAdded;
        public event EventHandler<SettingsContextChangedEventArgs> SettingsContextDeleted;
        public event EventHandler<SettingsContextChangedEventArgs> SettingsContextChanged;

        public PrxCriticalSection m_crit = new PrxCriticalSection();

        /// <summary>
        /// Expects {"contexts":[...]}, the shape Serialize writes. A missing or empty array returns
        /// with no change. A non-object entry throws partway, leaving earlier entries already
        /// loaded. Entries with an empty context or empty settings are skipped.
        /// </summary>
        public void Deserialize(string json)
        {
            var jr = JsonValue.Parse(json);

            if (jr.JsonType != JsonType.Object)
                throw new Exception("SettingsContextManager.Deserialize: No root object.");

            var settingsctxs = (JsonArray)null;
            
            if (jr.ContainsKey("contexts"))
                settingsctxs = (JsonArray)jr["contexts"];

            if (settingsctxs is null || settingsctxs.Count == 0)
                return;

            foreach(JsonValue settingsctx in (IEnumerable<JsonValue>)settingsctxs)
            {
                if (settingsctx.JsonType != JsonType.Object)
                    throw new Exception("SettingsContextManager::Deserialize: wrong Settings Context.");

                string context       = JsonObjectHelper.GetJsonString((JsonObject)settingsctx, "context", "");
                string workstationid = JsonObjectHelper.GetJsonString((JsonObject)settingsctx, "workstationid", Guid.NewGuid().ToString());
                string hostpin       = JsonObjectHelper.GetJsonString((JsonObject)settingsctx, "hostpin", Utility.PrxConfig.WorkstationConfig.NewPIN());
                var    settings      = JsonObjectHelper.GetJsonString((JsonObject)settingsctx, "settings", "");
                
                if (context != null && context.Length > 0 && settings != null && settings.Length > 0)
                {
                    // Each named, non-Root load replaces the first entry, so entries A then B
                    // leave only B stored and fire SettingsContextDeleted for A. The result is
                    // discarded: a failed load only logs and returns null.
                    _ = LoadSettingsContext(context, settings, workstationid, hostpin);
                }
            }
        }

        public string Serialize()
        {
            var mgr = new JsonObject();
            var lsettingsctx = new JsonArray();
            
            using (var lck = new SimpleLock(ref m_crit, true))
            {
                for(int i = 0; i < Count; i++)
                {
                    // Each context's JSON string is parsed back so it sits in the array as an
                    // object rather than a quoted string.
                    lsettingsctx.Add(JsonValue.Parse(this[i].Serialize()));
                }
            }

            mgr.Add("contexts", lsettingsctx);

            return mgr.ToString();
        }

        public string SerializeInternal(bool Server)
        {
            var mgr = new JsonObject();
            var lsettingsctx = new JsonArray();

            using (var lck = new SimpleLock(ref m_crit, true))
            {
                for (int i = 0; i < Count; i++)
                {
                    lsettingsctx.Add(this[i].SerializeInternal(Server));
                }
            }

            mgr.Add("contexts", lsettingsctx);

            return mgr.ToString();
        }

        public SettingsContext GetContext(string Context)
        {
            using (var lck = new SimpleLock(ref m_crit, true))
            {
                // Find returns the first match or null.
                return Find(c => c.Context.EqualsNoCase(Context));
            }
        }

        public List<SettingsContext> GetAllContexts()
        {
            using (var lck = new SimpleLock(ref m_crit, true))
            {
                // ToList copies the list under the lock so callers can iterate without holding
                // m_crit; the contexts in the copy are still shared.
                return this.ToList();
            }
        }

        /// <summary>
        /// Returns null only when the supplied Json fails to load. With Json null the context gets
        /// no Settings and no change wiring.
        /// </summary>
        public SettingsContext LoadSettingsContext(string Context, string Json = null, string WorkstationID = null, string HostPIN = null)
        {
            var settingsctx = (SettingsContext)null;

            using (var lck = new SimpleLock(ref m_crit, true))
            {
                if (Json != null)
                {
                    // Logs at most the first 128 characters of Json.
                    Debug.Log.WriteDebug("SettingsContextManager.LoadSettingsContext Context:{0} WorkstationID:{1} HostPIN:{2} Json[0,127]:{3} [...]",
                        Context, WorkstationID ?? "null", HostPIN ?? "null", Json.Substring(0, Math.Min(Json.Length, 128)));
                }
                else
                {
                    Debug.Log.WriteDebug("SettingsContextManager.LoadSettingsContext Context:{0} WorkstationID:{1} HostPIN:{2}",
                        Context, WorkstationID ?? "null", HostPIN ?? "null");
                }

                var settings = (Settings)null;
                var workstationid = WorkstationID ?? Guid.NewGuid().ToString();
                var hostpin = HostPIN ?? Utility.PrxConfig.WorkstationConfig.NewPIN();
                
                if (Json != null)
                {
                    try
                    {
                        // Layering: start from the singleton's internal settings for this context,
                        // keep the HostNotifications value the fresh object had before loading
                        // those defaults, force load-test simulation mode, then overlay the
                        // supplied Json.
                        string defaultsettings = Settings.Instance.SaveSettingsInternal(Context, true);
                        settings = new Settings();
                        settings.InitializePlatform(Settings.Instance.ServerPlatform);
                        int hostnotifications = settings.HostNotifications;
                        settings.LoadSettings(defaultsettings);
                        settings.HostNotifications = hostnotifications;
                        settings.InitializeMode(HostServerMode.LoadTestSimulation);
                        settings.LoadSettingsInternal(Context, Json, false);
                        settings.InitWorkstationID(workstationid);
                        settings.InitHostPIN(hostpin);
                    }
                    catch (Exception exp)
                    {
                        Debug.Log.WriteError("SettingsContextManager.LoadSettingsContext caught exception converting from json");
                        Debug.Log.WriteException(exp);
                        // Nothing is added and no event fires; the using block still releases
                        // m_crit.
                        return null;
                    }
                }

                settingsctx = new SettingsContext() { Context = Context, WorkstationID = workstationid, HostPIN = hostpin, Settings = settings };

                // Plain == is case-sensitive, so "root" is stored while "Root" and "" are only
                // built and returned.
                if (Context != "" && Context != "Root")
                {
                    if (Count != 0)
                    { 
                        // The first entry is removed before each add, so loads through this method
                        // never leave more than one entry.
                        var defaultsettingsctx = this[0];

                        if (defaultsettingsctx.Settings != null)
                        {
                            // Unhook before removal so the dropped Settings can no longer raise
                            // the manager's SettingsContextChanged.
                            defaultsettingsctx.Settings.SettingsChangedOccasionally -= defaultsettingsctx.OnSettingsChanged;
                            defaultsettingsctx.SettingsContextChanged -= OnSettingsContextChanged;
                        }

                        Remove(defaultsettingsctx);

                        // Reloading the same name keeps the old workstation ID and PIN over the
                        // ones passed in or generated above. This applies both to the context and
                        // to its Settings.
                        if (defaultsettingsctx.Context.EqualsNoCase(Context))
                        {
                            Debug.Log.WriteWarning("SettingsContextManager.LoadSettingsContext Warning reloading settings context from {0}", Context);

                            settingsctx.WorkstationID = defaultsettingsctx.WorkstationID;
                            settingsctx.HostPIN = defaultsettingsctx.HostPIN;

                            if (settings != null && defaultsettingsctx.Settings != null)
                            {
                                settings.InitWorkstationID(defaultsettingsctx.Settings.WorkstationID);
                                settings.InitHostPIN(defaultsettingsctx.Settings.HostPIN);
                            }
                        }
                        else
                        {
                            Debug.Log.WriteWarning("SettingsContextManager.LoadSettingsContext Warning settings context from {0} overwrites context from {1}", 
                                Context, defaultsettingsctx.Context);

                            // This Deleted event fires while m_crit is still held, unlike the
                            // Added event below.
                            if (SettingsContextDeleted != null)
                            {
                                Debug.Log.WriteInfo("SettingsContextManager.LoadSettingsContext firing SettingsContextDeleted ctx={0}", defaultsettingsctx.Context);
                                SettingsContextDeleted(this, new SettingsContextChangedEventArgs(defaultsettingsctx));
                            }
                        }                        
                    }

                    Add(settingsctx);

                    // Only a context with Settings is wired. The chain runs from the Settings
                    // change to OnSettingsChanged, then to the context event and on to
                    // OnSettingsContextChanged.
                    if(settings != null)
                    {
                        settings.SettingsChangedOccasionally += settingsctx.OnSettingsChanged;
                        settingsctx.SettingsContextChanged += OnSettingsContextChanged;
                    }
                }
            }

            // Fired outside the lock, and also for "" and "Root" contexts that were not stored.
            if (SettingsContextAdded != null)
            {
                Debug.Log.WriteInfo("SettingsContextManager.LoadSettingsContext firing SettingsContextAdded ctx={0}", Context);
                SettingsContextAdded(this, new SettingsContextChangedEventArgs(settingsctx));
            }
                
            return settingsctx;
        }

        /// <summary>
        /// Forwards with the manager as sender and the original arguments unchanged.
        /// </summary>
        private void OnSettingsContextChanged(object sender, SettingsContextChangedEventArgs e)
        {
            SettingsContextChanged?.Invoke(this, e);
        }

        public bool UnloadSettingsContext(string Context)
        {
            Debug.Log.WriteInfo("SettingsContextManager.UnloadSettingsContext Context {0}", Context);

            bool result = false;
            var settingsctx = (SettingsContext)null;
            
            using (var lck = new SimpleLock(ref m_crit, true))
            {
                // GetContext takes m_crit again while this method already holds it.
                settingsctx = GetContext(Context);

                if (settingsctx != null)
                {
                    if (settingsctx.Settings != null)
                    {
                        settingsctx.Settings.SettingsChangedOccasionally -= settingsctx.OnSettingsChanged;
                        settingsctx.SettingsContextChanged -= OnSettingsContextChanged;
                    }
                    // Stays false when no context matches.
                    result = Remove(settingsctx);
                }
            }

            // Deleted is raised after the lock is released, and only when a context was found.
            if (settingsctx != null)
            {
                if (SettingsContextDeleted != null)
                {
                    Debug.Log.WriteInfo("SettingsContextManager.UnloadSettingsContext firing SettingsContextDeleted: Context {0}", Context);
                    SettingsContextDeleted(this, new SettingsContextChangedEventArgs(settingsctx));
                }
            }
            
            return result;
        }

        /// <summary>
        /// Logs and drops every context without unhooking their events or raising
        /// SettingsContextDeleted.
        /// </summary>
        public void Shutdown()
        {
            Debug.Log.WriteInfo("SettingsContextManager.Shutdown");

            using (var lck = new SimpleLock(ref m_crit, true))
            {
                ForEach(a => Debug.Log.WriteInfo("Closing context {0}", a.Context));
                Clear();
            }
        }
    }
}
