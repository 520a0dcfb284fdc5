/*
 * Keeps gateway configurations in an ordered list guarded by a lock, and loads them from and saves
 * them to JSON arrays. Each entry has a SettingsContext: Deserialize and Serialize handle the
 * "Root" entries, while DeserializeInternal and SerializeInternal sync one named context by
 * deleting missing keys, updating matching ones and inserting new ones. Each entry's Ordinal is
 * meant to match its list position: Insert, Delete, MoveUp and MoveDown keep the two in step, and
 * Reorder sorts by Ordinal. The list subscribes to each entry's SettingsChanged and raises its own
 * SettingsChanged with a host-level settings ID.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Json;

namespace Proxy.Mono.Host.PhSettings
 {
	using Proxy.Mono.Utility.PrxCom;
	using Proxy.Mono.Utility;

	public class GatewayConfigList : List<GatewayConfig>
	{
		/// <summary>
		/// ID carries a Common.Host.SettingsID value cast to int by NotifySettingsChanged.
		/// </summary>
		public delegate void OnChanged(int ID);
		public event OnChanged SettingsChanged;


		/// <summary>
		/// Taken through SimpleLock around list reads and changes here; Insert takes it itself, so
		/// Deserialize calls Insert outside it.
		/// </summary>
		public	PrxCriticalSection	m_crit;
		/// <summary>
		/// Set while ordinals are being rewritten, so that a Reorder reached through
		/// gateway_SettingsChanged during that time skips sorting a half-updated list.
		/// </summary>
		bool InReorder_ = false;

		public GatewayConfigList()
		{
			m_crit = new PrxCriticalSection();
		}


		// Load ===========================================================
		public void Deserialize(JsonArray Ar)
		{
			// Unlike DeserializeInternal, this only adds entries and never removes existing ones,
			// and an empty array returns before anything is touched.
			if (Ar == null || Ar.Count == 0) return;

			using (new SimpleLock(ref m_crit, true))
			{
				// Handlers are detached here and attached once in the final loop.
				foreach (GatewayConfig each in this)
				{
					each.SettingsChanged -= new GatewayConfig.OnChanged(gateway_SettingsChanged);
				}
			}

			foreach (JsonValue Val in Ar)
			{
				if(Val.JsonType != JsonType.Object)
					throw new Exception("GatewayConfigs::Deserialize: Wrong Gateway Config.");

				var cfg = new GatewayConfig();
				GatewayConfig.Deserialize(cfg, (JsonObject)Val);

				// An entry with no Key, Protocol or StationSpecifier is logged and skipped.
				if(cfg.Key == null || cfg.Key.Length == 0 ||
					cfg.Protocol == null || cfg.Protocol.Length == 0 ||
					cfg.StationSpecifier == null || cfg.StationSpecifier.Length == 0)
				{
					Debug.Log.WriteWarning(
						(ulong)Debug.LoggingProgramFeature.GatewayConfiguration,
						"GatewayConfigList.Deserialize: NOT Adding mal-formed GatewayConfig: {0}|{1}",
						cfg.StationSpecifier, cfg.ProtocolForSerialization);
					continue;
					
				}

				// PRS 610 dont load duplicate gateways (prevent ropulation)
				if(Find(delegate(GatewayConfig g) {
						return g.StationSpecifier.EqualsNoCase(cfg.StationSpecifier) &&	
							g.ProtocolForSerialization.EqualsNoCase(cfg.ProtocolForSerialization);
					})!=null)
				{
					Debug.Log.WriteInfo((ulong)Debug.LoggingProgram.General,
						"GatewayConfigList.Deserialize: Ignoring duplicate GatewayConfig: {0}|{1}",
						cfg.StationSpecifier, cfg.ProtocolForSerialization);
					continue;
				}

				// The "Root" tag is what makes Serialize write this entry back out.
				cfg.SettingsContext = "Root";
				// Index -1 appends and sets Ordinal to the new last position; Insert also
				// subscribes and raises one notification per entry.
				Insert(-1, cfg);
				Debug.Log.WriteInfo(
					(ulong)Debug.LoggingProgramFeature.GatewayConfiguration,
					"GatewayConfigList.Deserialize context {0} inserted {1}, IsConnectionActive {2}",
					"Root", cfg.StationSpecifier, cfg.IsConnectionActive);
			};

			// Removing and then adding leaves each entry with one handler, including the one
			// Insert already attached.
			using (new SimpleLock(ref m_crit, true))
				foreach (GatewayConfig each in this)
				{
					each.SettingsChanged		-= new GatewayConfig.OnChanged(gateway_SettingsChanged);
					each.SettingsChanged		+= new GatewayConfig.OnChanged(gateway_SettingsChanged);
				}
		}

		public void DeserializeInternal(string Context, JsonArray Ar, bool Server)
		{
			if (Ar == null) return;
			List<string> toDelete = new List<string>();

			// mark deleted for each in this list that has the right SettingsContext, but is no found in the array
			using (new SimpleLock(ref m_crit, true))
			{
				foreach (var each in this)
				{
					each.SettingsChanged -= new GatewayConfig.OnChanged(gateway_SettingsChanged);
					// When Context is "Root", entries with an empty SettingsContext count as Root
					// too.
					if ((Context == "Root" && each.SettingsContext == "")  || each.SettingsContext.EqualsNoCase(Context))
					{
						// Keys are compared exactly, so an empty array marks every entry of this
						// context for deletion.
						var jv = from x in Ar
									where each.Key == JsonObjectHelper.GetJsonString((JsonObject)x, "key", "")
									select x;
						if (jv == null || jv.Count() == 0)
						{
							toDelete.Add(each.Key);
						}
					}
				}
			}

			// delete
			foreach (string key in toDelete)
			{
				// The entry is looked up before deletion only so its StationSpecifier can be
				// logged afterwards.
				GatewayConfig cfg = this.Find(delegate(GatewayConfig g) { return g.Key == key; });
				Delete(key);
				Debug.Log.WriteInfo((ulong)Debug.LoggingProgramFeature.GatewayConfiguration,
									"GatewayConfigList.DeserializeInternal context {0} deleted {1}", Context, cfg.StationSpecifier);
			}

			// load
			foreach (var each in Ar)
			{
				if(each.JsonType != JsonType.Object)
					throw new Exception("GatewayConfigs::Deserialize: Invalid Gateway Config.");

				string key = JsonObjectHelper.GetJsonString((JsonObject)each, "key", "");

				// The key lookup covers every context, so a match from another context is updated
				// here and moved into this one.
				GatewayConfig cfg = this.Find(delegate(GatewayConfig g) { return g.Key == key; });
				if (cfg != null)
				{
					GatewayConfig.SetGatewayConfigInfoInternal(cfg, (JsonObject)each, Server);
					Debug.Log.WriteInfo((ulong)Debug.LoggingProgramFeature.GatewayConfiguration,
								"GatewayConfigList.DeserializeInternal context {0} updated {1}, IsConnectionActive {2}",
								Context, cfg.StationSpecifier, cfg.IsConnectionActive);
					if (cfg.SettingsContext != Context)
					{
						Debug.Log.WriteWarning((ulong)Debug.LoggingProgramFeature.GatewayConfiguration,
									"GatewayConfigList.DeserializeInternal overwriting context {0} with {1}", cfg.SettingsContext, Context);
						cfg.SettingsContext = Context;
					}
				}
				else
				{
					// A new entry passes the same Key/Protocol/StationSpecifier check as in
					// Deserialize.
					var gw = GatewayConfig.DeserializeInternal((JsonObject)each, Server);
					
					if(gw.Key == null || gw.Key.Length == 0 || 
						gw.Protocol == null || gw.Protocol.Length == 0 || 
						gw.StationSpecifier == null || gw.StationSpecifier.Length == 0)
					{
						Debug.Log.WriteWarning(
							(ulong)Debug.LoggingProgramFeature.GatewayConfiguration,
							"GatewayConfigList.DeserializeInternal: NOT Adding mal-formed GatewayConfig: {0}|{1}",
							gw.StationSpecifier, gw.ProtocolForSerialization);
						continue;
					}

					// PRS 612 dont load duplicate gateways (prevent ropulation)
					if(Find(g => (Context == "Root" && g.SettingsContext == "" || g.SettingsContext.EqualsNoCase(Context)) && 
						g.StationSpecifier.EqualsNoCase(gw.StationSpecifier) && 
						g.ProtocolForSerialization.EqualsNoCase(gw.ProtocolForSerialization))!=null)
					{
						Debug.Log.WriteInfo((ulong)Debug.LoggingProgram.General,
							"GatewayConfigList.DeserializeInternal: Ignoring duplicate GatewayConfig: {0}|{1}",
							gw.StationSpecifier, gw.ProtocolForSerialization);
						continue;
					}

					gw.SettingsContext = Context;
					Insert(-1, gw);
					Debug.Log.WriteInfo((ulong)Debug.LoggingProgramFeature.GatewayConfiguration,
						"GatewayConfigList.DeserializeInternal context {0} inserted {1}, IsConnectionActive {2}",
						Context, gw.StationSpecifier, gw.IsConnectionActive);
				}
			}
			
			// reset event handler
			using (new SimpleLock(ref m_crit, true))
				foreach (var each in this)
				{
					each.SettingsChanged -= new GatewayConfig.OnChanged(gateway_SettingsChanged);
					each.SettingsChanged += new GatewayConfig.OnChanged(gateway_SettingsChanged);
				}

			// Sorts by the ordinals just loaded; Reorder notifies on its own when there is more
			// than one entry, so listeners may hear twice.
			Reorder();
			NotifySettingsChanged(Common.Host.SettingsID.DID_CMN_IHS_GATEWAYCONFIGS);
		}

		// Save ===========================================================
		public JsonArray Serialize()
		{
			var ar = new JsonArray();
			using (new SimpleLock(ref m_crit, true))
			{
				for (int i = 0; i < Count; ++i)
				{
					// Only Root or context-less entries are written, in list order.
					if(this[i].SettingsContext == "" || this[i].SettingsContext == "Root")
						ar.Add(this[i].Serialize());
				}
			}

			return ar;
		}

		public JsonArray SerializeInternal(string Context, bool Server)
		{
			var ar = new JsonArray();
			using (new SimpleLock(ref m_crit, true))
				for (int i = 0; i < Count; ++i)
				{
					GatewayConfig item = this[i];
					// Matches entries with the same context rule that DeserializeInternal uses.
					if ((Context == "Root" && item.SettingsContext == "")  || item.SettingsContext.EqualsNoCase(Context))
					{
						ar.Add(item.SerializeInternal(Server));
					}
				}
			return ar;
		}

		/// <summary>
		/// Returns a snapshot taken under the lock, so callers can iterate without holding m_crit.
		/// </summary>
		public GatewayConfig[] CopyToArray()
		{
			GatewayConfig[] gca = null;
			using (new SimpleLock(ref m_crit, true))
			{
				gca = this.ToArray();
			}
			return gca;
		}

		public void DeleteAll()
		{
			using (new SimpleLock(ref m_crit, true))
			{
				// Counting down keeps RemoveAt from shifting entries that have not been visited
				// yet; one notification follows all removals.
				for(int i = Count; i-- > 0; )
				{
					this[i].SettingsChanged -= new GatewayConfig.OnChanged(gateway_SettingsChanged);
					this.RemoveAt(i);
				}
			}
			NotifySettingsChanged(Common.Host.SettingsID.DID_CMN_IHS_GATEWAYCONFIGS);
		}

		public GatewayConfig ByKey(string key)
		{
			using (new SimpleLock(ref m_crit, true))
			{
				// Exact, case-sensitive match; returns the first entry found, or null.
				return Find(p => p.Key == key);
			}
		}

		/// <summary>
		/// This hides List&lt;T&gt;.Insert, so a call through a List&lt;GatewayConfig&gt; reference
		/// reaches the base method without ordinals or subscription.
		/// </summary>
		public void Insert(int index, GatewayConfig gateway)
		{
			using (new SimpleLock(ref m_crit, true))
			{
				// add to end of list
				if (index < 0 || index > this.Count)
					index = this.Count;
				// For example, inserting at 1 into ordinals [0,1,2] gives the new entry 1 and
				// renumbers the later two to 2 and 3.
				gateway.Ordinal = index;
				base.Insert(index, gateway);

				// recreate order
				InReorder_ = true;
				for (int i = index + 1; i < Count; i++)
				{
					this[i].Ordinal = i;
				}
				InReorder_ = false;
			}

			// reset event handler
			gateway.SettingsChanged += new GatewayConfig.OnChanged(gateway_SettingsChanged);
			NotifySettingsChanged(Common.Host.SettingsID.DID_CMN_IHS_GATEWAYCONFIGS);
		}
		
		// returns A_INVALID_ARG (-1978728190) in the case that 
		// the provided gateway reference is null, otherwise A_OK.
		public int Delete(GatewayConfig Gateway)
		{
			if (Gateway == null)
				return Common.Constants.ErrorCode.A_INVALID_ARG;

			return Delete(Gateway.Key);
		}
		
		// returns A_INVALID_ARG (-1978728190) in the 
		// case that Key was not found in the list, 
		// otherwise A_OK.
		public int Delete(string Key)
		{
			int ret = Common.Constants.ErrorCode.A_OK;
			bool changed = false;
			using (new SimpleLock(ref m_crit, true))
			{
				// Finds the first exact Key match, or -1 when there is none.
				int i = FindIndex(each => each.Key == Key);
				if (i < 0)
				{
					ret = Common.Constants.ErrorCode.A_INVALID_ARG;
				}
				else
				{
					this[i].SettingsChanged -= new GatewayConfig.OnChanged(gateway_SettingsChanged);
					this.RemoveAt(i);
					changed = true;

					// Renumbers every entry from 0; for example, deleting index 1 of [0,1,2]
					// leaves ordinals 0,1.
					InReorder_ = true;
					i = 0;
					foreach (var each in this)
					{
						each.Ordinal = i++;
					}
					InReorder_ = false;
				}
			}

			if (changed)
				NotifySettingsChanged(Common.Host.SettingsID.DID_CMN_IHS_GATEWAYCONFIGS);

			return ret;
		}

		public int MoveUp(int Index)
		{
			int ret = Common.Constants.ErrorCode.A_OK;
			bool changed = false;
			using (new SimpleLock(ref m_crit, true))
			{
				// Index 0 or out of range does nothing: no notification, and A_OK is still
				// returned.
				if (Index > 0 && Index < Count)
				{
					changed = true;
                    InReorder_ = true;
					// Ordinals and positions are swapped together so that a later Reorder keeps
					// the new order.
					int tmp = this[Index - 1].Ordinal;
					this[Index - 1].Ordinal = this[Index].Ordinal;
					this[Index].Ordinal = tmp;

					GatewayConfig gw = this[Index - 1];
					this[Index - 1] = this[Index];
					this[Index] = gw;
					InReorder_ = false;
				}
			}
			if (changed)
				NotifySettingsChanged(Common.Host.SettingsID.DID_CMN_IHS_GATEWAYCONFIGS);

			return ret;
		}

		public int MoveDown(int Index)
		{
			int ret = Common.Constants.ErrorCode.A_OK;
			bool changed = false;
			using (new SimpleLock(ref m_crit, true))
			{
				// The last index or an index out of range does nothing and still returns A_OK.
				if (Index >= 0 && Index < Count - 1)
				{
					changed = true;
                    InReorder_ = true;
					int tmp = this[Index + 1].Ordinal;
					this[Index + 1].Ordinal = this[Index].Ordinal;
					this[Index].Ordinal = tmp;

					GatewayConfig gw = this[Index + 1];
					this[Index + 1] = this[Index];
					this[Index] = gw;
					InReorder_ = false;
				}
			}
			if (changed)
				NotifySettingsChanged(Common.Host.SettingsID.DID_CMN_IHS_GATEWAYCONFIGS);

			return ret;
		}


		/// <summary>
		/// Always returns 0. Sorting is skipped while InReorder_ is set, but a notification is
		/// still raised when there are two or more entries.
		/// </summary>
		public int Reorder()
		{
			int ret = 0;
			bool notify = false;
			using (new SimpleLock(ref m_crit, true))
			{
				if (!InReorder_)
				{
					InReorder_ = true;
					// List.Sort is unstable, so entries with equal Ordinal may end up in either
					// order.
					base.Sort((g1, g2) => (g1.Ordinal - g2.Ordinal));
					InReorder_ = false;
				}
				notify = Count > 1;
			}
			if (notify)
				NotifySettingsChanged(Common.Host.SettingsID.DID_CMN_IHS_GATEWAYCONFIGS);
			return ret;
		}

		/// <summary>
		/// op runs for every entry while the lock is held; one notification follows if any call
		/// returned true.
		/// </summary>
		public bool Apply(Func<GatewayConfig, bool> op)
		{
			if (op == null)
				throw new ArgumentNullException("op");
			bool ret = false;
			using (new SimpleLock(ref m_crit, true))
			{
				foreach(var each in this)
				{
					if(op(each))
						ret = true;
				}
			}
			if (ret)
				NotifySettingsChanged(Common.Host.SettingsID.DID_CMN_IHS_GATEWAYCONFIGS);
			return ret;
		}
		/// <summary>
		/// Turns an entry-level change ID into a list-level one: control mode, authenticated
		/// identity and IDs from BEGIN_NON_USER_EDITABLE_PROPERTIES up map to GATEWAYCONFIGSEX, and
		/// the rest map to GATEWAYCONFIGS.
		/// </summary>
		void gateway_SettingsChanged(int ID)
		{
			var sid = (Common.Host.GatewayConfigSettingsID)ID;

			Common.Host.SettingsID nid;
			switch (sid)
			{
				case Common.Host.GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYCONTROLMODE:
				case Common.Host.GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYAUTHENTICATEDIDENTITY:
					nid = Common.Host.SettingsID.DID_CMN_IHS_GATEWAYCONFIGSEX;
					break;
				case Common.Host.GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYISCONNECTIONACTIVE:
					nid = Common.Host.SettingsID.DID_CMN_IHS_GATEWAYCONFIGS;
					break;
				case Common.Host.GatewayConfigSettingsID.DID_CMN_IGC_GATEWAYORDINAL:
					// An Ordinal change re-sorts the list first, and Reorder may raise its own
					// notification before this one.
					Reorder();
					nid = Common.Host.SettingsID.DID_CMN_IHS_GATEWAYCONFIGS;
					break;
				default:
					if (sid >= Common.Host.GatewayConfigSettingsID.DID_CMN_IGC_BEGIN_NON_USER_EDITABLE_PROPERTIES)
						nid = Common.Host.SettingsID.DID_CMN_IHS_GATEWAYCONFIGSEX;
					else
						nid = Common.Host.SettingsID.DID_CMN_IHS_GATEWAYCONFIGS;
					break;
			}
			NotifySettingsChanged(nid);
		}

		/// <summary>
		/// Listeners are called synchronously on the caller's thread; with no subscribers nothing
		/// happens.
		/// </summary>
		public void NotifySettingsChanged(Common.Host.SettingsID ID)
		{
			if (SettingsChanged != null)
			{
				SettingsChanged((int)ID);
			}
		}
	}
}
