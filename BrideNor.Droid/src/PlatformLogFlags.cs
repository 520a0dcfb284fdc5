namespace BrideNor.Droid;

// Debug flags of the Android head's log messages.
internal static class PlatformLogFlags
{
    public const ulong AndroidLogFlag = 2097152ul;
}
