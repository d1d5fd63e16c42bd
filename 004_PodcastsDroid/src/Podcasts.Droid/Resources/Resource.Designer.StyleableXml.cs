#pragma warning disable 1591

namespace Podcasts.Droid {
	public partial class Resource {
		
		public partial class Styleable {
			
			/// <summary>
			/// Attribute ids of the MediaRouteButton styleable; each MediaRouteButton_* constant is
			/// an index into this array, so the array order and the indexes must match.
			/// </summary>
			public static int[] MediaRouteButton = new int[] {
					2130968576};
			
			// aapt resource value: 0
			public const int MediaRouteButton_externalRouteEnabledDrawable = 0;
			
			/// <summary>
			/// Private so the class cannot be instantiated.
			/// </summary>
			private Styleable() {
			}
		}
		
		public partial class Xml {
			
			// aapt resource value: 0x7f150000
			public const int automotive_app_desc = 2132082688;
			
			// aapt resource value: 0x7f150001
			public const int file_paths = 2132082689;
			
			// aapt resource value: 0x7f150002
			public const int image_share_filepaths = 2132082690;
			
			// aapt resource value: 0x7f150003
			public const int my_backup_rules = 2132082691;
			
			// aapt resource value: 0x7f150004
			public const int network_security_config = 2132082692;
			
			// aapt resource value: 0x7f150005
			public const int xamarin_essentials_fileprovider_file_paths = 2132082693;
			
			/// <summary>
			/// Runs once, before the first access to a static member, so the runtime can update the
			/// xml resource ids.
			/// </summary>
			static Xml() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml() {
			}
		}
	}
}
#pragma warning restore 1591
