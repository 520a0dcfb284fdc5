/*
 * Declares accessors for the screen-sharing and platform service implementations.
 */
using BrideNor.Interfaces;

namespace BrideNor
{
    public interface IDependencyService
    {
        IScreenSharingServices GetScreenSharingServices();
        IPlatformServices GetPlatformServices();
    }
}
