/*
 * Passes the media projection's stop notification to the screen-sharing service given at
 * construction, so that service can react when the projection ends.
 */
using Android.Media.Projection;

namespace BrideNor.Droid.Services
{
	class MediaCallback : MediaProjection.Callback 
	{

		#region === Constructor ===
		public MediaCallback(ScreenSharingService callbackTarget)
		{
			CallbackTarget = callbackTarget;
		}
		#endregion === Constructor ===

		#region === Overridden Methods ===
		public override void OnStop()
		{
			CallbackTarget.OnMediaCallbackStop();
		}
		#endregion === Overridden Methods ===

		#region === Private Methods ===
		ScreenSharingService CallbackTarget { get; set; }
		#endregion === Private Methods ===
	}
}
