/*
 * Holds a peer's address, ids, names, certificate error and security level as plain properties.
 * ClientSession.OnPeerInfoAvailable fills one from wire protocol event data, then reads it back to
 * build a PeerConnection. IsEncrypted, UserName and AuthPackageName are get-only and only the
 * constructor writes their fields, so every instance reports false, null and null for them.
 */
using System;
using Proxy.Mono.Utility.PrxCom;
using System.Runtime.CompilerServices;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public sealed class PeerConnectionInfo
    {
        String addr_;
        int protocolVersion_;
        String wsID_;
        String procID_;
        String displayName_;
        String pgmName_;
        Boolean _isEncrypted_;
        String _userName_;
        String _authPackageName_;
        ProxyCertError acceptedCertError_;
        String securityLevelString_;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PeerConnectionInfo()
        {
            // Every reference starts null, so readers must allow for null until a setter runs.
            this.addr_ = null;
            // The version starts at 9 rather than zero, so an instance that is never assigned a
            // version reports 9.
            this.protocolVersion_ = 9;
            this.wsID_ = null;
            this.procID_ = null;
            this.displayName_ = null;
            this.pgmName_ = null;
            this._isEncrypted_ = false;
            this._userName_ = null;
            this._authPackageName_ = null;
            this.acceptedCertError_ = null;
            this.securityLevelString_ = null;
        }

        public String Address
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.addr_; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.addr_ = value; }
        }
        public int ProtocolVersion
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.protocolVersion_; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.protocolVersion_ = value; }
        }
        /// <summary>
        /// The ids are stored as strings; ClientSession checks that they parse as GUIDs before
        /// raising its event.
        /// </summary>
        public string WorkstationID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.wsID_; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.wsID_ = value; }
        }
        public string ProcessID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.procID_; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.procID_ = value; }
        }
        public string DisplayName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.displayName_; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.displayName_ = value; }
        }
        public string ProgramName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.pgmName_; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.pgmName_ = value; }
        }
        /// <summary>
        /// Has no setter, and only the constructor assigns the field, so the value is always false.
        /// </summary>
        public bool IsEncrypted
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._isEncrypted_; }
        }
        /// <summary>
        /// Read-only. ClientSession maps an empty value to null, but the constructor leaves it null
        /// already.
        /// </summary>
        public String UserName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._userName_; }
        }
        public String AuthPackageName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._authPackageName_; }
        }
        public ProxyCertError AcceptedCertError
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.acceptedCertError_; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.acceptedCertError_ = value; }
        }
        public String SecurityLevelString
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.securityLevelString_; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.securityLevelString_ = value; }
        }
    }
}
