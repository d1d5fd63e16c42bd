/*
 * Builds a grid holding an ad view with a gray placeholder label over it, or hides itself when the
 * purchase service says ads should be removed. The placeholder shows while the ad view's
 * IsAdVisible is false, and tapping the grid then opens the donation page modally.
 */
using System;
using Microsoft.Maui.Controls;
using Podcasts.Helpers;
using Podcasts.Helpers.WeakSubscription;
using Podcasts.Infra;
using Podcasts.Services.InAppPurchase;
using Podcasts.i18n;

namespace Podcasts.Controls
{
	using Colors = Microsoft.Maui.Graphics.Colors;

	public class PodcastAdControlWithPlaceholder : Grid {
		private static readonly BooleanToSomethingConverter _BooleanToSomethingConverter = new() {IfTrue = false, IfFalse = true};
		/// <summary>
		/// Resolved on first use and shared by every instance.
		/// </summary>
		private static Lazy<IInAppPurchaseService> _IInAppPurchaseService = new(() => ServiceLocatorPodcast.InAppPurchaseService);
		
		private bool _initialized;
		private View _adControl;
		private readonly WeakEventSubscription<IInAppPurchaseService, EventArgs> _IInAppPurchaseServiceWeakSubscription;
		
		private bool IsFacebookAd { get; set; }
		
		public PodcastAdControlWithPlaceholder() : this(false) {
		}

		public PodcastAdControlWithPlaceholder(bool isFacebookAd) {
			IsFacebookAd = isFacebookAd;
            
			// Hidden from the start, with no ad view built and no subscription made.
			if (_IInAppPurchaseService.Value.ShouldRemoveAds) {
				HideAds();
			}
			else {
				// Held weakly; any ValueChanged event hides the grid, without rechecking
				// ShouldRemoveAds.
				_IInAppPurchaseServiceWeakSubscription = _IInAppPurchaseService.Value.WeakSubscribe(nameof(IInAppPurchaseService.ValueChanged), (_, _) => {
					HideAds();
				});
                
				InitView();
			}
		}

		private void HideAds() {
			IsVisible = false;
			HeightRequest = 0;
		}
        
		private void InitView() {
			MinimumHeightRequest = 50;
			
			// The guard keeps the children from being added twice if this runs again.
			if (_initialized) {
				return;
			}

			_initialized = true;
			_adControl = IsFacebookAd ? new FacebookAdControl() : new AdControl {MinimumHeightRequest = 50};
			
			Children.Add(_adControl);

			var messageDisplayControl = new Label {
				BackgroundColor = Colors.LightGray,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Text = Translations.AdDisplayControl_Placeholder,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center,
				FontSize = 14
			};

			// The converter maps true to false and false to true, so the label is shown exactly
			// while the ad is not.
			var binding = new Binding {
				Source = _adControl,
				Path = nameof(AdControl.IsAdVisible),
				Mode = BindingMode.OneWay,
				Converter = _BooleanToSomethingConverter
			};

			messageDisplayControl.SetBinding(IsVisibleProperty, binding);
			Children.Add(messageDisplayControl);

			var tapGestureRecognizer = new TapGestureRecognizer();
			tapGestureRecognizer.Tapped += (_, _) => {
				// While an ad is showing, taps are left alone.
				if (_adControl is IAdControl { IsAdVisible: true }) {
					return;
				}
				Application.Current.Windows[0].Page.Navigation.PushModalAsync(new DonationPage());
			};
			GestureRecognizers.Add(tapGestureRecognizer);
		}

		internal void DisconnectHandler() {
			_adControl?.Handler?.DisconnectHandler();
		}
	}
}
