namespace BrideNor.Droid;

// The app's resource ids (Android generates this class from Resources/): the strings' texts are
// in Resources/values/strings.xml.
public partial class Resource
{
    public static class Drawable
    {
        public const int ic_screen_sharing_notification_icon = 0x7f080001;
    }

    public static class String
    {
        public const int app_name = 0x7f100001;
        public const int serviceInProgressText = 0x7f100002;
        public const int serviceInProgressTitle = 0x7f100003;
        public const int stopSharing = 0x7f100004;
    }
}
