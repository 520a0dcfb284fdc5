#pragma warning disable 1591

namespace BrideNor.Droid {
	
	
	/// <summary>
	///  Auto-generated resource identifiers.
	/// </summary>
	public partial class Resource {
		
		public partial class Styleable {
			
			private Styleable() {
			}
		}
		public class Xml {
			
			/// <summary>an AndroidManifest.xml resource definitions for enterprise application restrictions on device</summary>
			// aapt resource value: 0x7f150000
			public const int app_restrictions = 2131820544;
			
			/// <summary>FileProvider config paths for sharing images</summary>
			// aapt resource value: 0x7f150001
			public const int image_share_filepaths = 2131820545;
			
			// aapt resource value: 0x7f150002
			public const int network_security_config = 2131820546;
			
			// aapt resource value: 0x7f150003
			public const int standalone_badge = 2131820547;
			
			// aapt resource value: 0x7f150004
			public const int standalone_badge_gravity_bottom_end = 2131820548;
			
			// aapt resource value: 0x7f150005
			public const int standalone_badge_gravity_bottom_start = 2131820549;
			
			// aapt resource value: 0x7f150006
			public const int standalone_badge_gravity_top_start = 2131820550;
			
			// aapt resource value: 0x7f150007
			public const int standalone_badge_offset = 2131820551;
			
			/// <summary>FileProvider config paths for sharing file content with other apps</summary>
			// aapt resource value: 0x7f150008
			public const int xamarin_essentials_fileprovider_file_paths = 2131820552;
			
			static Xml() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml() {
			}
		}
	}
}
#pragma warning restore 1591
