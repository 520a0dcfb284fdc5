namespace Proxy.Mono.Common.Host
{
	// same as in the MS API
	public enum ImageTypeOnWire
	{
		PICTURETYPE_BMP	= 1,
		PICTURETYPE_BMP_XOR = 2,
		PICTURETYPE_JPEG = 3,
		PICTURETYPE_HDPHOTO = 4,
		PICTURETYPE_HEXTILE = 5,
		PICTURETYPE_JPEG2000 = 6
	}
}
