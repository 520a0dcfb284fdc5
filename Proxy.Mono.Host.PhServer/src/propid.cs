using System;

namespace Proxy.Mono.Host.PhServer
{
  public enum ReportingModuleStateEnum
  {
    moduleStateInitializing     = 0,
    moduleStateError            = -1,
    modeulStateOK               = 1,
  }

  public enum ReportingModuleEventCode
  {
    idle                         = 0,      //  No command is pending on this server. 
    resolvename                  = 1,      //  connect to a server by dns name. 
    resolvename_result           = 2,      //  resolve name result. 
    connectto                    = 3,      //  connect to server.
    connectto_result             = 4,      //  connect attempt result
    ping                         = 5,      //  ping gateway       
    last                         = 5,
  }

  public enum STATRPT_CTX
  {
    STATRPT_CTX_INIT    = 1,
    STATRPT_CTX_CLOSEDATA = 2,
    STATRPT_CTX_RPCCALL   = 3,
    STATRPT_CTX_MARKCOMPLETE = 4,
  }

  [Flags]
  public enum StatusReportEventFlags
  {
    startup = 0x00000002,
    user = 0x00000004,
    statuschange = 0x00000008,
    shutdown = 0x00000010,
    resend = 0x00000020 | statuschange,
  }

}
