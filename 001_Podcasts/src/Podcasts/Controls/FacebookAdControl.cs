/*
 * Alternate ad view with the same bindable IsAdVisible flag as AdControl. The placeholder subclass
 * passes true to its base constructor, so the grid builds this alternate view instead of
 * AdControl.
 */
using Microsoft.Maui.Controls;

namespace Podcasts.Controls {
	public class FacebookAdControl : View, IAdControl {
		public static readonly BindableProperty IsAdVisibleProperty = BindableProperty.Create(nameof(IsAdVisible), typeof(bool), typeof(FacebookAdControl), default(bool));
		public bool IsAdVisible {
			get => (bool) GetValue(IsAdVisibleProperty);
			set => SetValue(IsAdVisibleProperty, value);
		}
	}

	public class FacebookPodcastAdControlWithPlaceholder : PodcastAdControlWithPlaceholder {
		public FacebookPodcastAdControlWithPlaceholder() : base(true) {
			
		}
	}
}
