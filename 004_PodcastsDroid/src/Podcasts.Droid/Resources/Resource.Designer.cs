#pragma warning disable 1591

namespace Podcasts.Droid
{
	/// <summary>
	/// Resource class.
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.1.0.5")]
	public partial class Resource
	{
		static Resource()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}

		public partial class Drawable
		{
			// aapt resource value: 0x7f080000
			public const int ic_check_circle = 2131230720;
			
			// aapt resource value: 0x7f080001
			public const int icon_addtoplaylist = 2131230721;
			
			// aapt resource value: 0x7f080002
			public const int icon_play = 2131230722;
			
			// aapt resource value: 0x7f080003
			public const int loadicon = 2131230723;
			
			// aapt resource value: 0x7f080004
			public const int next = 2131230724;
			
			// aapt resource value: 0x7f080005
			public const int pause = 2131230725;
			
			// aapt resource value: 0x7f080006
			public const int play = 2131230726;
			
			// aapt resource value: 0x7f080007
			public const int podcast_ghost_06 = 2131230727;
			
			// aapt resource value: 0x7f080008
			public const int podcast_notification = 2131230728;
			
			// aapt resource value: 0x7f080009
			public const int podcastsbackward = 2131230729;
			
			// aapt resource value: 0x7f08000a
			public const int podcastsforward = 2131230730;
			
			// aapt resource value: 0x7f08000b
			public const int sleepIcon = 2131230731;
			
		}
	}
}
#pragma warning restore 1591
