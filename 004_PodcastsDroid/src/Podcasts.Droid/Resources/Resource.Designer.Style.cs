#pragma warning disable 1591

namespace Podcasts.Droid {
	
	
	public partial class Resource {
		
		public partial class Style {
			// aapt resource value: 0x7f140000
			public const int AppTheme_Dark = 2132017152;
			
			// aapt resource value: 0x7f140001
			public const int AppTheme_Light = 2132017153;
			
			// aapt resource value: 0x7f140002
			public const int MediaRouter_Theme_Dark = 2132017154;
			
			// aapt resource value: 0x7f140003
			public const int Theme_DarkTheme_ActionMode = 2132017155;
			
			// aapt resource value: 0x7f140004
			public const int Theme_LightTheme_ActionMode = 2132017156;
			
			
			/// <summary>
			/// Runs once, before the first access to a static member, so the runtime can update the
			/// style ids.
			/// </summary>
			static Style() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			/// <summary>
			/// Private so the class cannot be instantiated; it only holds ids.
			/// </summary>
			private Style() {
			}
		}
	}
}
#pragma warning restore 1591
