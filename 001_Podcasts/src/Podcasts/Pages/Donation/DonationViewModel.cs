/*
 * Backs the donation page. It reads the ad-removal state and store prices from the in-app purchase
 * service and exposes them as bindable values. It also runs the two purchase flows while toggling
 * IsLoading. The constructor starts initialisation without awaiting it, so the values shown first
 * come from the service's current state and are refreshed once EnsureInitAsync completes.
 */
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.Infra;
using Podcasts.Services.InAppPurchase;

namespace Podcasts
{
	public class DonationViewModel : BaseViewModel
	{
		IInAppPurchaseService _inAppService;

        #region START

        public DonationViewModel()
        {
			// InitAsync runs synchronously up to its first await, so _inAppService is assigned
			// before the constructor returns and the price getters can use it.
			InitAsync();
        }

		bool _isRemoveAdsBuyed;
		public bool IsRemoveAdsBuyed
		{
			get => _isRemoveAdsBuyed;
			set
			{
				SetProperty(ref _isRemoveAdsBuyed, value);
				// IsRemoveAdsNotBuyed has no setter, so its change notification is raised by hand
				// every time the backing flag is set.
				RaisePropertyChanged(nameof(IsRemoveAdsNotBuyed));
            }
        }
		public bool IsRemoveAdsNotBuyed => !_isRemoveAdsBuyed;


        async Task InitAsync()
        {
			_inAppService = ServiceLocatorPodcast.InAppPurchaseService;
			// This is read twice: first to show the cached state at once, then again after
			// EnsureInitAsync may have updated it.
			IsRemoveAdsBuyed = _inAppService.ShouldRemoveAds;
            await _inAppService.EnsureInitAsync();
			IsRemoveAdsBuyed = _inAppService.ShouldRemoveAds;

            // The price getters read the service's state directly, so these notifications make the
            // bindings re-read them once prices may be loaded.
            RaisePropertyChanged(nameof(RemoveAdsSubscriptionPrice));
            RaisePropertyChanged(nameof(RemoveAdsSubscriptionPriceExplanation));
            RaisePropertyChanged(nameof(RemoveAdsForeverPrice));
        }

		#endregion

		#region PROPS

		public string RemoveAdsSubscriptionPrice
		{
			get
			{
				// A null or empty price means it is not loaded yet. In that case the fallback
				// shows the lowercased loading text in parentheses, for example "(loading)" for
				// "Loading".
				if (!string.IsNullOrEmpty(_inAppService.LastSeenRemoveAdsSubscriptionPrice))
				{
					return string.Format(Translations.Donation_PriceFormatEvery3Months, _inAppService.LastSeenRemoveAdsSubscriptionPrice );
				}

				return "(" + Translations.Global_Loading.ToLowerInvariant() + ")";
			}
		}

		public string RemoveAdsForeverPrice
		{
			get
			{
                if (!string.IsNullOrEmpty(_inAppService.LastSeenRemoveAdsForeverPrice))
                {
                    return string.Format(Translations.Donation_PriceFormatForever, _inAppService.LastSeenRemoveAdsForeverPrice );
                }

                return "(" + Translations.Global_Loading.ToLowerInvariant() + ")";
            }
        }

		public string RemoveAdsSubscriptionPriceExplanation
        {
            get
            {
                if (!string.IsNullOrEmpty(_inAppService.LastSeenRemoveAdsSubscriptionPrice))
                {
                    return string.Format(Translations.Donation_SubscriptionExplanationFormat, _inAppService.LastSeenRemoveAdsSubscriptionPrice );
                }

                return "(" + Translations.Global_Loading.ToLowerInvariant() + ")";
            }
        }

		#endregion

		internal async Task BuyRemoveAdsForeverAsync()
		{
			IsLoading = true;
			try
			{
				await ServiceLocatorPodcast.InAppPurchaseService.BuyRemoveAdsForeverAsync();
			}
			finally
			{
				// The finally block re-reads the purchase state and clears IsLoading whether the
				// purchase succeeds or throws, so the page never stays busy.
				IsRemoveAdsBuyed = _inAppService.ShouldRemoveAds;
                IsLoading = false;
            }
		}

        /// <summary>
        /// Follows the same flow as BuyRemoveAdsForeverAsync, but for the subscription product.
        /// </summary>
        internal async Task BuyRemoveAdsAsync()
        {
            IsLoading = true;
			try
			{
                await ServiceLocatorPodcast.InAppPurchaseService.BuyRemoveAdsSubscriptionAsync();
            }
			finally
			{
                IsRemoveAdsBuyed = _inAppService.ShouldRemoveAds;
                IsLoading = false;
            }
		}
	}
}
