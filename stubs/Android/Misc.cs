// Stand-in for small parts of Mono.Android: android.util.Log (logcat, written to standard error),
// android.util.Base64, Android.Manifest and Android.Resource ids, Android.Runtime (handle ownership,
// JavaCast), and the namespaces the app imports without calling into them.
using System;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
        }
    }

    public static class Resource
    {
        public static class Drawable
        {
            public const int IcMediaPause = 0x01080023;
        }
    }
}

namespace Android.Util
{
    public static class Log
    {
        static int Write(char priority, string tag, string msg)
        {
            string line = priority + "/" + tag + ": " + msg;
            Console.Error.WriteLine(line);
            return line.Length;
        }

        public static int Debug(string tag, string msg) => Write('D', tag, msg);
        public static int Info(string tag, string msg) => Write('I', tag, msg);
        public static int Warn(string tag, string msg) => Write('W', tag, msg);
        public static int Error(string tag, string msg) => Write('E', tag, msg);

        public static int Debug(string tag, string format, params object[] args) => Debug(tag, string.Format(format, args));
        public static int Info(string tag, string format, params object[] args) => Info(tag, string.Format(format, args));
        public static int Warn(string tag, string format, params object[] args) => Warn(tag, string.Format(format, args));
        public static int Error(string tag, string format, params object[] args) => Error(tag, string.Format(format, args));
    }

    [Flags]
    public enum Base64Flags { Default = 0, NoWrap = 2 }

    public static class Base64
    {
        public static string EncodeToString(byte[] input, int offset, int len, Base64Flags flags)
        {
            string text = Convert.ToBase64String(input, offset, len, flags.HasFlag(Base64Flags.NoWrap) ? Base64FormattingOptions.None : Base64FormattingOptions.InsertLineBreaks);
            return flags.HasFlag(Base64Flags.NoWrap) ? text : text.Replace("\r\n", "\n") + "\n";
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public static class Extensions
    {
        public static TResult JavaCast<TResult>(this Java.Lang.Object instance) where TResult : class => (TResult)(object)instance;
    }
}

// Imported by the app's files, nothing in them called: one type each so the imports resolve.
namespace Android.Bluetooth { public sealed class BluetoothAdapter { BluetoothAdapter() { } } }
namespace Android.Hardware.Fingerprints { public sealed class FingerprintManager { FingerprintManager() { } } }
namespace Android.Telephony { public sealed class TelephonyManager { TelephonyManager() { } } }
namespace Android.Text { public static class TextUtils { } }
namespace Android.Provider
{
    public static class CallLog { }
    public static class Telephony { }
}
