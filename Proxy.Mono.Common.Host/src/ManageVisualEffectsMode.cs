/*
 * Three visual-effects management modes; zero, the default, is manageAlways.
 */
namespace Proxy.Mono.Common.Host
{	
	// ManageVisualEffects enum
	public enum ManageVisualEffectsMode
	{
		manageAlways = 0,
		managePermit = 1, 
		manageNever = 2
	}
}
