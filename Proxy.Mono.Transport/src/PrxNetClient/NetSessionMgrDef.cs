using System;
using PMLog = Proxy.Mono.Utility.PrxLog.Logger;
using PMLogLevel = Proxy.Mono.Utility.PrxLog.LogLevel;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public static class NetSessionMgrDef
    {
    /// <summary>An exception type that clients can catch to form an if-then-else control structure.</summary>
    public sealed  class NetSessionMgrException : PrxNetClientException
    {
        public Int32 ErrorCode;

        public NetSessionMgrException()
        {
        }

        public NetSessionMgrException(Int32 errorCode, string message = null)
            : base(message, errorCode, false)
        {
            ErrorCode = errorCode;
            HResult = errorCode;
        }
    }


    // Progress state
    public enum ProgressState
    {
        NSMPROGRESSSTATE_SEARCHING = 0,
        NSMPROGRESSSTATE_CONNECTING = 200,
        NSMPROGRESSSTATE_CONNECTING_VIA_PROXY = 9200,
        NSMPROGRESSSTATE_AUTHENTICATING = 400,
        NSMPROGRESSSTATE_INITIALIZING = 800,
        NSMPROGRESSSTATE_COMPLETE = 999,

        NSMPROGRESSSTATE_ITEM_BASE = 1000,

        NSMPROGRESSSTATE_ITEM_SEARCHING = 1000,
        NSMPROGRESSSTATE_ITEM_SEARCHING_WOL = 1040,
        NSMPROGRESSSTATE_ITEM_SEARCHING_RETRY = 1080,
        NSMPROGRESSSTATE_ITEM_CONNECTING = 1200,
        NSMPROGRESSSTATE_ITEM_AUTHENTICATING = 1400,
        NSMPROGRESSSTATE_ITEM_INITIALIZING = 1800,
        NSMPROGRESSSTATE_ITEM_COMPLETE = 1999,

        /* START OBSOLETE */
        NSMPROGRESSSTATE_ITEM_PASSTHROUGHAUTH = 2200,
        /* END OBSOLETE */
        NSMPROGRESSSTATE_FINALIZE_RECDATA = 3000,
        NSMPROGRESSSTATE_FINALIZE_COMPLETE = 3999
    }

    public enum MediumRequestCommand : byte
    {
        REQ_KEYBD_EVENT = 0x00,
        REQ_MOUSE_EVENT = 0x01,
        REQ_EXEC_LAUNCH = 0x02,
        REQ_REBOOT = 0x03,
        REQ_DELAY = 0x04,
        REQ_SUPPRESS = 0x05,
        REQ_SCANCODE_EVENT = 0x06,
        REQ_BLANKING = 0x07,
        REQ_EXEC_EXTRAINFO = 0x08,
        REQ_WIN_KEYBD_EVENT = 0x11,
        REQ_WIN_MOUSE_EVENT = 0x12,
    }
    }
}
