/*
 * Describes one network protocol listener and keeps a locked list of these descriptors for the
 * settings service. ProtocolDescriptor guards its bind address, enabled flag and port with a
 * per-instance critical section, and it raises SettingsChanged with a specific setting ID only
 * when one of these values actually changes. ProtocolDescriptorList subscribes to each descriptor
 * it inserts and re-raises any such change as its own SID_SETTINGS_CHANGED, so a listener on the
 * list hears of both insertions and edits. ComputePortHint combines a name lookup, the enabled
 * flag, the live listener port and the addresses into a port and a station name.
 */
using System;
using System.Collections.Generic;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Common.Host;

namespace Proxy.Mono.Host.PhSettings
{
    public class ProtocolDescriptor : IProtocolDescriptor
    {
        public delegate void OnChanged(int ID);
        /// <summary>
        /// Raised synchronously on the thread that made the change, with the
        /// ProtocolDescriptorSettingsID value cast to int.
        /// </summary>
        public event OnChanged SettingsChanged;

        private PrxCriticalSection m_secProtocol;

        public ProtocolDescriptor(string name)
        {
            m_Name = name;
            m_IsEnabled = true;
            m_Port = 0;
            m_ActualPort = 0;
            // Status starts at -1 and changes only when a caller assigns it.
            m_Status = -1;
            m_AccessMode = 0;
            m_secProtocol = new PrxCriticalSection();
        }

        /// <summary>
        /// MemberwiseClone is shallow: the copy shares the same critical section object and starts
        /// with the same SettingsChanged subscribers.
        /// </summary>
        public ProtocolDescriptor Clone()
        {
            return (ProtocolDescriptor)MemberwiseClone();
        }

        private string m_Name;
        public string Name
        {
            get
            {
                return m_Name;
            }
        }

        /// <summary>
        /// Public field with no lock and no change notification, unlike the locked properties
        /// below.
        /// </summary>
        public string UserSettings;

        private string m_PrimaryAddress;
        public string PrimaryAddress
        {
            get
            {
                return m_PrimaryAddress;
            }
            set
            {
                m_PrimaryAddress = value;
            }
        }

        private string m_FullAddress;
        public string FullAddress
        {
            get
            {
                return m_FullAddress;
            }
            set
            {
                m_FullAddress = value;
            }
        }

        private string m_ServerRestrictions;
        public string ServerRestrictions
        {
            get
            {
                return m_ServerRestrictions;
            }
            set
            {
                m_ServerRestrictions = value;
            }
        }

        private string m_ListenerAddressBindings;
        public string ListenerAddressBindings
        {
            get
            {
                using (var l = new SimpleLock(ref m_secProtocol, true))
                {
                    return m_ListenerAddressBindings;
                }
            }
            set
            {
                using (var l = new SimpleLock(ref m_secProtocol, true))
                {
                    if (value != m_ListenerAddressBindings)
                    {
                        m_ListenerAddressBindings = value;
                        // Releases the lock before notifying, so handlers run outside the critical
                        // section and can read or set other settings of this descriptor.
                        l.Unlock();
                        NotifySettingsChanged(ProtocolDescriptorSettingsID.DID_CMN_IRD4_LISTENERADDRESSBINDINGS);
                    }
                }
            }
        }

        private bool m_IsEnabled;
        public bool IsEnabled
        {
            get
            {
                return m_IsEnabled;
            }
            set
            {
                using (var l = new SimpleLock(ref m_secProtocol, true))
                {
                    if (value != m_IsEnabled)
                    {
                        m_IsEnabled = value;
                        l.Unlock();
                        NotifySettingsChanged(ProtocolDescriptorSettingsID.DID_CMN_IRD_ISENABLED);
                    }
                }
            }
        }

        private int m_Index;
        public int Index
        {
            get
            {
                return m_Index;
            }
        }

        private int m_Port;
        public int Port
        {
            get
            {
                return m_Port;
            }
            set
            {
                using (var l = new SimpleLock(ref m_secProtocol, true))
                {
                    if (value != m_Port)
                    {
                        m_Port = value;
                        l.Unlock();
                        NotifySettingsChanged(ProtocolDescriptorSettingsID.DID_CMN_IRD2_PORT);
                    }
                }
            }
        }

        private int m_ActualPort;
        public int ActualPort
        {
            get
            {
                // Queries the server manager for the live listener port on every read and caches
                // the answer. If parsing the name or the lookup throws, the exception is swallowed
                // and the last cached value is returned, which is 0 until a lookup succeeds.
                try
                {
                    using (var l = new SimpleLock(ref m_secProtocol, true))
                    {
                        m_ActualPort = Transport.PrxNetClient.ServerMgr.Instance.GetListenerPort(
                                Transport.PrxNetClient.ProtocolUtilities.ParseProtocolString(Name));
                    }
                }
                catch(Exception)
                {
                }

                return m_ActualPort;
            }
        }

        private int m_Status;
        public int Status
        {
            get
            {
                return m_Status;
            }
            set
            {
                m_Status = value;
            }
        }

        private int m_AccessMode;
        public int AccessMode
        {
            get
            {
                return m_AccessMode;
            }
            set
            {
                m_AccessMode = value;
            }
        }

        public void NotifySettingsChanged(ProtocolDescriptorSettingsID ID)
        {
            if (SettingsChanged != null)
            {
                SettingsChanged((int)ID);
            }
        }
    };

    /// <summary>
    /// m_crit only guards the members below that take it; inherited List members such as Add or the
    /// indexer run without it.
    /// </summary>
    public class ProtocolDescriptorList : List<ProtocolDescriptor>
    {
        public delegate void OnChanged(int ID);
        public event OnChanged SettingsChanged;

        public PrxCriticalSection m_crit;

        public ProtocolDescriptorList()
        {
            m_crit = new PrxCriticalSection();
        }

        public ProtocolDescriptor[] CopyToArray()
        {
            using (var l = new SimpleLock(ref m_crit, true))
            {
                return ToArray();
            }
        }

        /// <summary>
        /// Returns the first descriptor whose name matches exactly, or null if none does; the
        /// search runs inside m_crit.
        /// </summary>
        public ProtocolDescriptor ByName(string name)
        {
            ProtocolDescriptor pRet = null;

            m_crit.Lock(() =>
            {
                pRet = Find(p => p.Name == name);
            });

            return pRet;
        }

        new public void Insert(int index, ProtocolDescriptor protocol)
        {
            m_crit.Lock(() =>
            {
                // An out-of-range index appends instead of throwing: with 3 items, an index of 7
                // or -1 inserts at position 3.
                if (index < 0 || index > Count)
                {
                    index = Count;
                }

                base.Insert(index, protocol);
            });

            // The subscription is made after the lock is released. From then on, every change to
            // the inserted descriptor is forwarded to this list's listeners.
            protocol.SettingsChanged += new ProtocolDescriptor.OnChanged(protocol_SettingsChanged);

            NotifySettingsChanged(SettingsID.DID_CMN_IHS_PROTOCOLS);
        }

        private void protocol_SettingsChanged(int ID)
        {
            // The descriptor's specific setting ID is dropped here; list listeners only learn that
            // something changed.
            NotifySettingsChanged(SettingsID.DID_CMN_IHS_PROTOCOLS);
        }

        /// <summary>
        /// Returns uint.MaxValue when the protocol is unknown or disabled, and otherwise its live
        /// ActualPort. StationName stays "@@" unless both the bind address and the primary address
        /// are non-empty.
        /// </summary>
        public uint ComputePortHint(string Protocol, out string StationName)
        {
            uint nPort = uint.MaxValue;
            
            StationName = "@@";
            
            var protocol = ByName(Protocol);

            if (protocol != null)
            {
                if (protocol.IsEnabled)
                {
                    nPort = (uint)protocol.ActualPort;
                }

                string BindAddress = protocol.ListenerAddressBindings;

                string Address = protocol.PrimaryAddress;

                if (BindAddress != null && BindAddress.Length != 0 && Address != null && Address.Length != 0)
                {
                    StationName = "@";
                    
                    // Example: a primary address of "hostA,hostB" gives "@hostA". With no comma,
                    // or with a comma at index 0, the whole address follows the "@".
                    int CommaIdx = Address.IndexOf(",");
                    
                    if (CommaIdx > 0)
                        StationName += Address.Substring(0, CommaIdx);
                    else
                        StationName += Address;
                }
            }            

            return nPort;
        }

        public void NotifySettingsChanged(SettingsID ID)
        {
            if (SettingsChanged != null)
            {
                SettingsChanged((int)ID);
            }
        }        
    };

    internal static class PrxCriticalSectionExtensions
    {
        /// <summary>
        /// Runs the action while holding the critical section.
        /// </summary>
        public static void Lock(this PrxCriticalSection crit, Action action)
        {
            using (new SimpleLock(ref crit, true))
            {
                action();
            }
        }
    }
}
