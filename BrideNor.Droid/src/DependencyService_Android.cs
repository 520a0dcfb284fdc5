/*
 * Answers dependency requests with the platform and screen-sharing services held by the current
 * ScreenSharingMgr instance.
 */
using BrideNor.Interfaces;

namespace BrideNor.Droid;

internal class DependencyService_Android : IDependencyService
{
    public IPlatformServices GetPlatformServices()
    {
        return ScreenSharingMgr.Current.PlatformServices;
    }

    public IScreenSharingServices GetScreenSharingServices()
    {
        return ScreenSharingMgr.Current.ScreenSharingServices;
    }
}
