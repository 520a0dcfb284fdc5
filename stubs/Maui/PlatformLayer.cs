// Stand-in for what MAUI's Android and iOS platform layers set up for the whole process (compiled
// into stubs/Android and stubs/iOS), which the plain net10.0 MAUI packages lack:
// - Essentials' device info and share sheet. The platform builds of Microsoft.Maui.Essentials
//   implement DeviceInfo and Share in place; the net10.0 build answers Unknown and throws
//   NotImplementedInReferenceAssemblyException. Essentials' hooks for another implementation
//   (DeviceInfo.SetCurrent, Share.SetDefault) are internal, so they are called by reflection.
// - Controls' named font sizes: the platform builds' UseMauiApp registers its
//   FontNamedSizeService with the DependencyService (FontSize="Large" in XAML asks it).
// The share sheet is shown as alerts are: written to the console (`[share] <title>: <file>`), and
// the request completes once it is shown, as on Android (the chooser is started) and iOS (the
// activity view is presented).
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;

namespace Microsoft.Maui
{
    static class PlatformLayer
    {
        // Sets the device's info, the share sheet and the named font sizes (sizes gives the
        // platform's size of a named size for an element type).
        public static void SetUp(IDeviceInfo device, Func<NamedSize, Type, double> sizes)
        {
            Essentials(typeof(DeviceInfo), "SetCurrent", device);
            Essentials(typeof(Share), "SetDefault", new ShareSheet());
#pragma warning disable CS0612 // IFontNamedSizeService is obsolete, as MAUI's registration of it is
            DependencyService.RegisterSingleton<IFontNamedSizeService>(new FontNamedSizes(sizes));
#pragma warning restore CS0612
        }

        static void Essentials(Type type, string setter, object implementation) =>
            type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, new[] { implementation });

        // Essentials' parsing of a system version string ("14" is 14.0).
        static Version ParseVersion(string version) =>
            Version.TryParse(version, out Version v) ? v : int.TryParse(version, out int major) ? new Version(major, 0) : new Version();

        public sealed class Device : IDeviceInfo
        {
            public string Model { get; init; }
            public string Manufacturer { get; init; }
            public string Name { get; init; }
            public string VersionString { get; init; }
            public Version Version => ParseVersion(VersionString);
            public DevicePlatform Platform { get; init; }
            public DeviceIdiom Idiom { get; init; }
            public DeviceType DeviceType => DeviceType.Physical;
        }

#pragma warning disable CS0612
        sealed class FontNamedSizes : IFontNamedSizeService
        {
            readonly Func<NamedSize, Type, double> sizes;

            public FontNamedSizes(Func<NamedSize, Type, double> sizes) { this.sizes = sizes; }

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => sizes(size, targetElementType);
        }
#pragma warning restore CS0612

        sealed class ShareSheet : IShare
        {
            public Task RequestAsync(ShareTextRequest request) => Task.CompletedTask;

            public Task RequestAsync(ShareFileRequest request)
            {
                ArgumentNullException.ThrowIfNull(request);
                if (request.File == null)
                    throw new ArgumentException("The share request file is null.", nameof(request));
                return Show(request.Title, request.File.FullPath);
            }

            public Task RequestAsync(ShareMultipleFilesRequest request) => Task.CompletedTask;

            static Task Show(string title, string what)
            {
                Console.WriteLine($"[share] {title}: {what}");
                return Task.CompletedTask;
            }
        }
    }
}
