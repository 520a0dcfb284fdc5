/*
 * Distinct single-bit visual effect values that combine into masks.
 */
namespace Proxy.Mono.Common.Host
{
	// VisualEffects enum
	public enum VisualEffectsFlags
	{
		veNone = 0x00000000,
		veActiveDesktop = 0x00000001,
		veWallPaper = 0x00000002,
		veMouseEffects = 0x00000004,
		veFontSmoothing = 0x00000008,
		veWindowEffects = 0x00000010,
		veFullDrag = 0x00000020,
		veScreenSaver = 0x00000040,
		
		/// <summary>
		/// The seven bits 0x01 to 0x40 add to 0x7F, and adding veAeroGlass 0x80 makes veAllEffects
		/// 0xFF.
		/// </summary>
		v50_veAllEffects = veActiveDesktop + veWallPaper + veMouseEffects + veFontSmoothing + veWindowEffects + veFullDrag + veScreenSaver,
		veAeroGlass = 0x00000080,
		veAllEffects = v50_veAllEffects + veAeroGlass			
	}
}
