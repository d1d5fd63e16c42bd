[assembly: global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification="This is generated code and validating it would cause conflicts with designer generations.  It is up to the developer to manage these situations.")]
#pragma warning disable 1591

namespace Podcasts.Droid
{
	
	
	public partial class Resource
	{
		
		public partial class Color
		{
			// aapt resource value: 0x7f060000
			public const int colorSecondary = 2131099648;
			
			// aapt resource value: 0x7f060001
			public const int defaultStatusBarColor = 2131099649;
			
			// aapt resource value: 0x7f060002
			public const int primaryColor = 2131099650;
			
			/// <summary>
			/// Runs once per app domain, letting the Android runtime update resource ID values.
			/// </summary>
			static Color()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			/// <summary>
			/// Private, so Color cannot be instantiated and only holds constants.
			/// </summary>
			private Color()
			{
			}
		}
	}
}
#pragma warning restore 1591
