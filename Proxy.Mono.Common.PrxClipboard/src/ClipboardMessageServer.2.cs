using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.NetClient;
using Proxy.Mono.Common.Logging;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Common.PrxDataObject.Clipboard;

namespace Proxy.Mono.Common.PrxClipboard
{
    /// <summary>
    /// Implementation of Message Server for the clipboard
    /// </summary>
    public sealed class ClipboardMessageServer : MessageServer
    {

        protected sealed override void OnConnect()
        {
        }


        protected sealed override void OnRequestStart()
        {
        }

        protected sealed override void OnRequestStop()
        {
        }


        protected sealed override void OnDisconnect()
        {
        }


        #region Custom variables and methods


        /// <summary> Properties </summary>

        public ProxyDataObject DataObject { set; private get; }

        #endregion

    }
}
