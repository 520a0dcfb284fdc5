/*
 * Image encoding kinds and a keyed, described profile of image, polling, capture and bandwidth
 * settings.
 */
namespace Proxy.Mono.Common.Host
{	
	public enum UserModeImageType
	{
		/// <summary>
		/// The numbering differs from ImageTypeOnWire, where JPEG is 3, so values cannot be cast
		/// between the two enums.
		/// </summary>
		imagetypeJPEG = 1,
		imagetypeHDPhoto = 2,
		imagetypeJPEG2000 = 3,
		imagetypeHextile = 4,
		
		imagetypeBMP = 5,
		imagetypeBMPXOR = 6,
	}
	
	public interface IUserModeProfile
	{
		string Key {get;}
		string Description {get;}
		
		int ImageType { get; set; }
		int ImageQuality  { get; set; }
		int ForegroundPollingFrequency { get; set; }
		int BackgroundPollingFrequency { get; set; }
		int CaptureFrequency { get; set; }
		int BandwidthLimit { get; set; }
	}
}
