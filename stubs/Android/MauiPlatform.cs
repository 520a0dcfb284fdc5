// Stand-in for MAUI Essentials' Android Platform.OnRequestPermissionsResult. On plain net10.0
// Microsoft.Maui.Essentials has an empty Platform class, so this file is compiled into the Android
// head itself (not into Android.Stubs): a class in the head's own source takes the place of the
// imported one (warning CS0436). In MAUI it completes pending Permissions.RequestAsync calls; no code
// here requests a permission through MAUI, so no request is ever pending and there is nothing to do.
namespace Microsoft.Maui.ApplicationModel
{
    public static class Platform
    {
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults)
        {
        }
    }
}
