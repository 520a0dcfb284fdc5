/*
 * Holds user-mode capture profiles, keeps them in a list that reports changes, and serves them as
 * the "usermodeprofile" message-server dataset. Each UserModeProfile guards its fields with its
 * own critical section and raises SettingsChanged with a per-field ID; only the profile keyed "0"
 * accepts numeric changes. UserModeProfileList subscribes to each profile it inserts and turns any
 * profile change into one list-level DID_CMN_IHS4_USERMODEPROFILES notification. JSON reading and
 * writing in the list cover only the custom profile. UserModeProfileDataset picks global or
 * per-context settings, enumerates a snapshot of the list, and lets requests update only key "0".
 */
using System;
using System.Linq;
using System.Json;
using System.Collections.Generic;

using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Transport.MsgServer;


namespace Proxy.Mono.Host.PhSettings {


	/*
	* Class UserModeProfile
	*/

	public class UserModeProfile : IUserModeProfile {
		/// <summary>
		/// Receives the UserModeProfileSettingsID of the changed field, passed as an int.
		/// </summary>
		public delegate void OnChanged(int ID);
		public event OnChanged SettingsChanged;

		/// <summary>
		/// Guards the numeric setters. A Clone shares this same object with the original, because
		/// MemberwiseClone copies the reference.
		/// </summary>
		PrxCriticalSection m_secProfile;

		string m_Key;
		string m_Description;

		// Settings that are used by MPSagent
		int m_ImageType;
		int m_ImageQuality;
		int m_ForegroundPollingFrequency;
		int m_BackgroundPollingFrequency;
		int m_CaptureFrequency;

		// Settings used by both agents
		int m_BandwidthLimit;

		/// <summary>
		/// Assigns fields directly and bypasses the setters, so a profile with any key can be built
		/// with non-zero values and no event fires.
		/// </summary>
		public UserModeProfile(string description, int imgtyp, int imgqual, int fgfreq, 
			int bgfreq, int capfreq, int bandlimit, string key) {

			m_Description = description;
			m_ImageType = imgtyp;
			m_ImageQuality = imgqual;
			m_ForegroundPollingFrequency = fgfreq;
			m_BackgroundPollingFrequency = bgfreq;
			m_CaptureFrequency = capfreq;
			m_BandwidthLimit = bandlimit;
			m_Key = key;

			m_secProfile = new PrxCriticalSection();
		}

		/// <summary>
		/// Used by Deserialize; it leaves the key null and all numbers zero until the JSON is
		/// applied.
		/// </summary>
		private UserModeProfile() {
			m_secProfile = new PrxCriticalSection();
		}

		/// <summary>
		/// Shallow copy: the clone shares the critical section and starts with the same
		/// SettingsChanged subscribers, since the delegate reference is copied too.
		/// </summary>
		public UserModeProfile Clone() {
			return (UserModeProfile)this.MemberwiseClone();
		}

		/// <summary>
		/// Key is read before the numbers because each numeric setter stores a value only when the
		/// key is "0"; for any other key the numbers stay zero. A fresh profile has no subscribers,
		/// so the setters raise no events here.
		/// </summary>
		public static UserModeProfile Deserialize(JsonObject jo) {
			UserModeProfile profile = new UserModeProfile();
			
			profile.Key = jo.GetJsonString("key", profile.Key);
			profile.Description = jo.GetJsonString("description", profile.Description);

			profile.ImageType = jo.GetJsonInt("imagetype", profile.ImageType);
			profile.ImageQuality = jo.GetJsonInt("imagequality", profile.ImageQuality);
			profile.ForegroundPollingFrequency = jo.GetJsonInt("fgpollingfrequency", profile.ForegroundPollingFrequency);
			profile.BackgroundPollingFrequency = jo.GetJsonInt("bgpollingfrequency", profile.BackgroundPollingFrequency);
			profile.CaptureFrequency = jo.GetJsonInt("capturefrequency", profile.CaptureFrequency);
			
			profile.BandwidthLimit = jo.GetJsonInt("bandwidthlimit", profile.BandwidthLimit);

			return profile;
		}

		/// <summary>
		/// Writes the same JSON names that Deserialize reads, so a profile keyed "0" survives a
		/// round trip.
		/// </summary>
		public JsonObject Serialize() {
			JsonObject jo = new JsonObject();

			jo.SetJsonString("key", Key);
			jo.SetJsonString("description", Description);

			jo.SetJsonInt("imagetype", ImageType);
			jo.SetJsonInt("imagequality", ImageQuality);
			jo.SetJsonInt("fgpollingfrequency", ForegroundPollingFrequency);
			jo.SetJsonInt("bgpollingfrequency", BackgroundPollingFrequency);
			jo.SetJsonInt("capturefrequency", CaptureFrequency);
			
			jo.SetJsonInt("bandwidthlimit", BandwidthLimit);
			
			return jo;
		}

		public void NotifySettingsChanged(UserModeProfileSettingsID ID) {
			if (SettingsChanged != null) {
				SettingsChanged((int)ID);
			}
		}

		/// <summary>
		/// Key and Description can only be set inside this class, so after construction they change
		/// only through Deserialize.
		/// </summary>
		public string Key { 
			get { 
				return m_Key;
			}
			private set { 
				m_Key = value;
			}

		}

		public string Description { 
			get { 
				return m_Description;
			}
			private set { 
				m_Description = value;
			}
		}
			        
		public int ImageType { 
			get { 
				return m_ImageType;
			} 
			// A change is stored only when the key is "0" and the value differs, so setting an
			// equal value raises nothing. Unlock runs before NotifySettingsChanged so subscribers
			// are not called while the profile's critical section is held. The other numeric
			// setters follow the same pattern.
			set {
				// Syste Profiles Cannot be Modified.
				using (SimpleLock lk = new SimpleLock(ref m_secProfile, true)) {
					if ((m_Key == "0") && ((value != m_ImageType))) {
						m_ImageType = value;
						lk.Unlock();
						NotifySettingsChanged(UserModeProfileSettingsID.DID_CMN_IUP_IMAGETYPE);				
					}			
				}

			}
		}
		
	    public int ImageQuality {
			get { 
				return m_ImageQuality; 
			} 
			set { 
				using (SimpleLock lk = new SimpleLock(ref m_secProfile, true)) {
					if ((m_Key == "0") && (value != m_ImageQuality)) {
						m_ImageQuality = value;
						lk.Unlock();
						NotifySettingsChanged(UserModeProfileSettingsID.DID_CMN_IUP_IMAGEQUALITY);				
					}			
				}

			}
		}
	    
		public int ForegroundPollingFrequency { 
			get { 
				return m_ForegroundPollingFrequency; 
			} 
			set { 
				using (SimpleLock lk = new SimpleLock(ref m_secProfile, true)) {
					if ((m_Key == "0") && (value != m_ForegroundPollingFrequency)) {
						m_ForegroundPollingFrequency = value;
						lk.Unlock();
						NotifySettingsChanged(UserModeProfileSettingsID.DID_CMN_IUP_FGPOLLINGFREQUENCY);				
					}			
				}

			}
		}
	    
	    public int BackgroundPollingFrequency { 
			get { 
				return m_BackgroundPollingFrequency; 
			} 
			set {
				using (SimpleLock lk = new SimpleLock(ref m_secProfile, true)) {
					if ((m_Key == "0") && (value != m_BackgroundPollingFrequency)) {
						m_BackgroundPollingFrequency = value;
						lk.Unlock();
						NotifySettingsChanged(UserModeProfileSettingsID.DID_CMN_IUP_BGPOLLINGFREQUENCY);				
					}			
				}

			}
		}
	    
	    public int CaptureFrequency { 
			get { 
				return m_CaptureFrequency; 
			} 
			set { 
				using (SimpleLock lk = new SimpleLock(ref m_secProfile, true)) {
					if ((m_Key == "0") && (value != m_CaptureFrequency)) {
						m_CaptureFrequency = value;
						lk.Unlock();
						NotifySettingsChanged(UserModeProfileSettingsID.DID_CMN_IUP_CAPTUREFREQUENCY);				
					}			
				}

			}
		}
	    
		public int BandwidthLimit { 
			get { 
				return m_BandwidthLimit; 
			} 
			set { 
				using (SimpleLock lk = new SimpleLock(ref m_secProfile, true)) {
					if ((m_Key == "0") && (value != m_BandwidthLimit)) {
						m_BandwidthLimit = value;
						lk.Unlock();
						NotifySettingsChanged(UserModeProfileSettingsID.DID_CMN_IUP_BANDWIDTHLIMIT);				
					}			
				}

			}
		}
	}


	/*
	* Class UserModeProfileList
	*/

	public class UserModeProfileList : List<UserModeProfile> {

		/// <summary>
		/// Taken by the lookup, copy, insert and update methods, and around the event rewiring in
		/// Deserialize.
		/// </summary>
		public PrxCriticalSection m_crit;

		public delegate void OnChanged(int ID);
		public event OnChanged SettingsChanged;

		/// <summary>
		/// With defaults, the list starts with five profiles keyed "0" to "4". Each is appended
		/// through Insert(-1, ...) and so is already subscribed. Each insert also raises the list's
		/// SettingsChanged, though no handler can be attached yet during construction.
		/// </summary>
		public UserModeProfileList(bool bLoadDefaults = true) {
			m_crit = new PrxCriticalSection();

			if (bLoadDefaults == true) {
				// Order is important Custom Profile Must be First in the List
				// As this profiles key defaults to 0 which is same as the 
				// machine mode profiles. Eventhough user mode custom profiles
				// are different from machine mode profiles - the system can
				// not support it for v2007 software
				Insert(-1, new UserModeProfile("[Custom]", 1, 75, 10, 6, 5, -1, "0"));
				Insert(-1, new UserModeProfile("High Quality/High Bandwidth", 1, 85,
				10, 6, 8, -1, "1"));
				Insert(-1, new UserModeProfile("Medium", 1, 65,
				8, 4, 5, 201400, "2"));
				Insert(-1, new UserModeProfile("Medium-Low (recording)", 1, 55,
				6, 2, 3, 61440, "3"));
				Insert(-1, new UserModeProfile("Low (recording)", 1, 35,
				4, 1, 1, 30720, "4"));			
			}
		}

		/// <summary>
		/// A null or empty array leaves the list untouched. Handlers are detached first, so the
		/// replaced custom entry is no longer wired to this list. Afterwards every current entry,
		/// including the replacement, is subscribed again.
		/// </summary>
		public void Deserialize(JsonArray ar) {
			if (ar == null || ar.Count == 0)
				return;

			using (SimpleLock lk = new SimpleLock(ref m_crit, true)) {
				foreach (UserModeProfile profile in this) {
					profile.SettingsChanged -= new UserModeProfile.OnChanged(profile_SettingsChanged);
				}
			}

			foreach(JsonValue jv in ar) {
				// Any element that is not an object and comes before the custom entry throws.
				if (jv.JsonType != JsonType.Object)
				throw new Exception("UserModeProfileList::Deserialize: Wrong User Mode Profile.");

				// All user mode profiles are now managed via the UI
				// So deserialize would grab only the Custom Profile
				// to create Deserialize Event
				UserModeProfile up = UserModeProfile.Deserialize((JsonObject)jv);
				// Only the first entry described as "[Custom]" is applied. Update replaces the
				// list entry that has the same key, and its result is not checked, so a key that
				// matches no entry changes nothing.
				if (up.Description == "[Custom]") {
					Update(up);
					break;
				}
			}

			using (SimpleLock lk = new SimpleLock(ref m_crit, true)) {
				foreach (UserModeProfile profile in this) {
					profile.SettingsChanged += new UserModeProfile.OnChanged(profile_SettingsChanged);
				}
			}
		}

		/// <summary>
		/// Produces an empty array when no profile has key "0".
		/// </summary>
		public JsonArray Serialize() {
			JsonArray ar = new JsonArray();

			// All user mode profiles are now managed via the UI
			// So serialize would serialize only the Custom Profile
			UserModeProfile up = ByKey("0");
			if (up != null) ar.Add(up.Serialize());

			return ar;
		}

		/// <summary>
		/// Returns a snapshot taken under the lock so callers can iterate while the list changes.
		/// The profile objects themselves are shared, not copied.
		/// </summary>
		public UserModeProfile[] CopyToArray() {
			using (SimpleLock lk = new SimpleLock(ref m_crit, true)) {
				return ToArray();
			}
		}

		/// <summary>
		/// Returns the first profile with a matching key, or null.
		/// </summary>
		public UserModeProfile ByKey(string key) {
			using (SimpleLock lk = new SimpleLock(ref m_crit, true)) {
				return Find(p => p.Key == key);
			}
		}

		/// <summary>
		/// Returns -1 when no profile has the key.
		/// </summary>
		public int IndexByKey(string key) {
			using (SimpleLock lk = new SimpleLock(ref m_crit, true)) {
				return FindIndex(p => p.Key == key);
			}
		}

		/// <summary>
		/// Hides List.Insert so every insertion subscribes the profile and raises a list change. An
		/// out-of-range index appends: with 3 entries, -1 or 7 becomes 3. The notification is
		/// raised while m_crit is still held.
		/// </summary>
		public void Insert(int index, UserModeProfile profile) {
			using (SimpleLock lk = new SimpleLock(ref m_crit, true)) {
				if (index < 0 || index > Count)
					index = Count;

				base.Insert(index, profile);
				profile.SettingsChanged += new UserModeProfile.OnChanged(profile_SettingsChanged);
				NotifySettingsChanged(SettingsID.DID_CMN_IHS4_USERMODEPROFILES);
			}
		}

		/// <summary>
		/// Replaces the entry with the matching key without touching event subscriptions or raising
		/// SettingsChanged; the caller rewires handlers, as Deserialize does. Returns E_NOT_FOUND
		/// when no entry has the key.
		/// </summary>
		public int Update(UserModeProfile profile) {
			int iResult = HRESULT.S_OK;

			using (SimpleLock lk = new SimpleLock(ref m_crit, true)) {
				int index = this.FindIndex(each => each.Key == profile.Key);
				if (index < 0) {
					iResult = HRESULT.E_NOT_FOUND;
				} else {
					this[index] = profile;
				}
			}

			return iResult;
		}

		/// <summary>
		/// The per-field ID sent by the profile is dropped; listeners only learn that the profile
		/// list changed.
		/// </summary>
		void profile_SettingsChanged(int ID) {
			NotifySettingsChanged(SettingsID.DID_CMN_IHS4_USERMODEPROFILES);
		}

		public void NotifySettingsChanged(SettingsID ID) {
			if (SettingsChanged != null) {
				SettingsChanged((int)ID);
			}
		}
	}


	/*
	* Dataset UserModeProfileDataset
	*/

	public class UserModeProfileDataset : IMsgSrvDataset {
		// Schema of the dataset.
		public static SchemaField[] Schema = { 
			new SchemaField("key",			's', 0),
			new SchemaField("description",	's', 1),
			new SchemaField("imagetype",	'i', 2),
			new SchemaField("imagequality",	'i', 3),
			new SchemaField("fgpollingfrequency",	'i', 4),
			new SchemaField("bgpollingfrequency",	'i', 5),
			new SchemaField("capturefrequency",		'i', 6),
			new SchemaField("bandwidthlimit",		'i', 7),
		};

		// IMsgSrvDataset members.
		private string m_table;
		/// <summary>
		/// Index into m_profiles. EnumStart sets it to -1 so the first EnumNext moves to 0.
		/// </summary>
		int m_current;
		/// <summary>
		/// Snapshot taken by EnumStart and released by EnumEnd. Profiles added or removed after
		/// EnumStart do not appear in the enumeration.
		/// </summary>
		UserModeProfile[] m_profiles;
		IMsgSrvReplyTarget m_replyTarget;

		public UserModeProfileDataset(string table, IMsgSrvReplyTarget replyTarget) {
			m_table = table;
			m_replyTarget = replyTarget;
		}

		// Static member methods.

		public static IMsgSrvDataset Factory(string table, IMsgSrvReplyTarget replyTarget) {
			return new UserModeProfileDataset(table, replyTarget);
		}
		
		public static void Init(DbDirectory directory) {
			directory.RegisterDataset("usermodeprofile", Factory, Schema);
		}

		public static uint GetFieldIndex(string s) {
			return Array.Find(Schema,  f => s == f.name).key;
		}

		/// <summary>
		/// Chooses the global settings, or those named by a non-empty "context" parameter. For an
		/// unknown context it returns E_NOT_FOUND before m_current or the snapshot are touched.
		/// </summary>
		public int EnumStart(Record record) {
			Settings settings = Settings.Instance;

			MessageServer msgServer = m_replyTarget as MessageServer;

			string processID = null;
			msgServer.ApplicationParameters.TryGetValue ("context", out processID);
			if (processID != null && processID != "") {
				SettingsContext context = SettingsContextManager.Instance.GetContext(processID);
				if (context == null) {
					return HRESULT.E_NOT_FOUND;
				}
				settings = context.Settings;
			}

			m_current = -1;
			m_profiles = settings.UserModeProfiles.CopyToArray();

			return HRESULT.S_OK;
		}

		/// <summary>
		/// With 5 profiles, calls return S_OK for indexes 0 to 4, and the sixth call, at 5, returns
		/// E_NO_MORE_RECORDS; an empty snapshot ends on the first call.
		/// </summary>
		public int EnumNext() {
			if (++m_current >= m_profiles.Length)
				return HRESULT.E_NO_MORE_RECORDS;
			
			return HRESULT.S_OK;
		}
		
		/// <summary>
		/// Valid only after EnumNext has returned S_OK; otherwise the index lies outside the
		/// snapshot.
		/// </summary>
		public int GetCurrent(out Record record) {
			return GetProfile(m_profiles[m_current], out record);
		}

		public int EnumEnd() {
			m_profiles = null;
			return HRESULT.S_OK;
		}

		/// <summary>
		/// Applies the same rules as SetGetRecord and discards the refreshed record. The record
		/// created here is replaced through the out argument.
		/// </summary>
		public int SetRecord(uint nFlags, Record record) {
			Record recordUnused = new Record();
			return SetGetRecord(nFlags, record, out recordUnused);
		}

		/// <summary>
		/// Accepts only an update of key "0". A missing key, any other key, or a call without
		/// DB_UPDATE returns E_INVALID_ARG, and recordGet stays null on every failure. On success
		/// recordGet holds the profile as it is after the change.
		/// </summary>
		public int SetGetRecord(uint nFlags, Record record, out Record recordGet) {
			recordGet = null;

			Settings settings = Settings.Instance;

			MessageServer msgServer = m_replyTarget as MessageServer;

			string processID = null;
			msgServer.ApplicationParameters.TryGetValue ("context", out processID);
			if (processID != null && processID != "") {
				SettingsContext context = SettingsContextManager.Instance.GetContext(processID);
				if (context == null) {
					return HRESULT.E_NOT_FOUND;
				}
				settings = context.Settings;
			}

			String key;
			record.GetField(GetFieldIndex("key"), out key);
			if (key != null) {
				if (key != "0") return HRESULT.E_INVALID_ARG;
				// Custom profiles must be updated
				// New Profiles cannot be inserted via settings server
				if ((nFlags & MsgSrvDbFlags.DB_UPDATE) == 0) return HRESULT.E_INVALID_ARG;
			} else {
				// record must contain profile key
				return HRESULT.E_INVALID_ARG;
			}

			// Looks the key up in the selected settings' live list rather than a snapshot, so the
			// change applies to the shared profile object.
			UserModeProfile profile = settings.UserModeProfiles.ByKey(key);

			if (profile == null)
				return HRESULT.E_NOT_FOUND;

			int result = SetProfile(profile, record);

			if (HRESULT.SUCCEEDED(result))
				GetProfile(profile, out recordGet);

			return result;
		}

		public int DeleteRecord(uint nFlags, Record record) {
			return HRESULT.E_NOT_IMPLEMENTED;
		}

		/// <summary>
		/// A key that matches no profile returns E_NOT_FOUND with recordGet null.
		/// </summary>
		public int GetRecord(Record record, out Record recordGet) {
			recordGet = null;

			Settings settings = Settings.Instance;

			MessageServer msgServer = m_replyTarget as MessageServer;

			string processID = null;
			msgServer.ApplicationParameters.TryGetValue ("context", out processID);
			if (processID != null && processID != "") {
				SettingsContext context = SettingsContextManager.Instance.GetContext(processID);
				if (context == null) {
					return HRESULT.E_NOT_FOUND;
				}
				settings = context.Settings;
			}

			string key;
			record.GetField(GetFieldIndex("key"), out key);

			UserModeProfile profile = settings.UserModeProfiles.CopyToArray().FirstOrDefault(prof => prof.Key == key);

			if (profile != null)
				return GetProfile(profile, out recordGet);

			return HRESULT.E_NOT_FOUND;
		}

		public int EnableNotification(uint nFlags, uint nBitFlags, Record record) {
			return HRESULT.E_NOT_IMPLEMENTED;
		}

		/// <summary>
		/// Fills all eight Schema fields and returns S_OK.
		/// </summary>
		private int GetProfile(UserModeProfile profile, out Record record) {
			record = new Record();
			record.AddField(GetFieldIndex("key"), profile.Key);

			record.AddField(GetFieldIndex("description"), profile.Description);
			record.AddField(GetFieldIndex("imagetype"), profile.ImageType);
			record.AddField(GetFieldIndex("imagequality"), profile.ImageQuality);
			record.AddField(GetFieldIndex("fgpollingfrequency"), profile.ForegroundPollingFrequency);
			record.AddField(GetFieldIndex("bgpollingfrequency"), profile.BackgroundPollingFrequency);
			record.AddField(GetFieldIndex("capturefrequency"), profile.CaptureFrequency);
			record.AddField(GetFieldIndex("bandwidthlimit"), profile.BandwidthLimit);

			return HRESULT.S_OK;
		}
		
		/// <summary>
		/// Applies only the fields present in the record; key and description are never changed
		/// here. Each value goes through the profile setter, so each changed field raises its own
		/// SettingsChanged event. Always returns S_OK.
		/// </summary>
		private int SetProfile(UserModeProfile profile, Record record) {
			int val;

			if (record.GetField(GetFieldIndex("imagetype"), out val)) 
				profile.ImageType = val;
	
			if (record.GetField(GetFieldIndex("imagequality"), out val)) 
				profile.ImageQuality = val;
	
			if (record.GetField(GetFieldIndex("fgpollingfrequency"), out val)) 
				profile.ForegroundPollingFrequency = val;
			
			if (record.GetField(GetFieldIndex("bgpollingfrequency"), out val)) 
				profile.BackgroundPollingFrequency = val;
			
			if (record.GetField(GetFieldIndex("capturefrequency"), out val)) 
				profile.CaptureFrequency = val;

			if (record.GetField(GetFieldIndex("bandwidthlimit"), out val)) 
				profile.BandwidthLimit = val;
			
			return HRESULT.S_OK;
		}
	}
}
