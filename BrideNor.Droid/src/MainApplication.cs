/*
 * Android application class that starts through the JNI handle constructor and builds the
 * cross-platform app by calling MauiProgram.CreateMauiApp.
 */
using System;
using Android.App;
using Android.Runtime;
using Microsoft.Maui;

namespace BrideNor.Droid
{
    [Application]
    public class MainApplication : MauiApplication
    {
        public MainApplication(IntPtr handle, JniHandleOwnership ownership)
        : base(handle, ownership)
        {
        }

        protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp()
        {
            return MauiProgram.CreateMauiApp();
        }
    }
}
