/*
 * Hands out the platform and screen-sharing services held by the ServicesInstanceManager singleton
 * through the shared IDependencyService interface.
 */
using BrideNor.Interfaces;

namespace BrideNor.iOS
{
    public sealed class DependencyService_iOS : IDependencyService
    {
        public IPlatformServices GetPlatformServices() => ServicesInstanceManager.Instance.PlatformServices;

        public IScreenSharingServices GetScreenSharingServices() => ServicesInstanceManager.Instance.ScreenSharingServices;
    }
}
