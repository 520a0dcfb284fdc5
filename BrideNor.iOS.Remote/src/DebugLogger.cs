namespace BrideNor.iOS.Remote
{
  using System.Runtime.CompilerServices;
  using Common;
  using Proxy.Mono.Utility.PrxLog;

  /// <summary>
  /// Debug logger.
  /// </summary>
  internal static class DebugLogger
  {
    /// <summary>
    /// The log.
    /// </summary>
    public static Logger Log;

    /// <summary>
    /// Initializes the <see cref="BrideNor.iOS.Remote.DebugLogger"/> class.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static DebugLogger()
    {
      Log = new Logger("BrideNor.iOS.Remote");
    }
  }
}
