using BrideNor.Droid.Services;

namespace BrideNor.Droid;

// The commands ScreenSharingMgr sends in the service intent's COMMAND extra: the service reads
// them as ScreenSharingService.Commands.
internal enum ServiceCommand
{
    START_SCREEN_SHARING_FROM_SHARE_INTENT = (int)ScreenSharingService.Commands.START,
    STOP_SCREEN_SHARING_SERVICE = (int)ScreenSharingService.Commands.STOP,
}
