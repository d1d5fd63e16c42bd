/*
 * Shows an AdMob banner inside a vertical LinearLayout for an AdControl element, unless the in-app
 * purchase service reports that ads should be removed, in which case the element is hidden. On
 * first attach, it builds the layout and AdView, sets the layout as the native control and calls
 * Reload to load a fresh ad request. The listener reports load success or failure back through
 * Element.IsAdVisible. Dispose detaches the AdView from its parent and disposes it.
 */
using Android.Gms.Ads;
using Android.Runtime;
using Android.Widget;
using Podcasts.Controls;
using Podcasts.Droid.Renderers;
using Podcasts.Helpers;
using Podcasts.Services.InAppPurchase;
using System;
using Microsoft.Maui.Controls.Compatibility.Platform.Android;

[assembly: Microsoft.Maui.Controls.Compatibility.ExportRenderer(typeof(AdControl), typeof(PodcastAdDroidRenderer))]
namespace Podcasts.Droid.Renderers
{
    public class PodcastAdDroidRenderer : Microsoft.Maui.Controls.Compatibility.Platform.Android.ViewRenderer<AdControl, LinearLayout>
    {
        private MiroviaAdListener _adListener;
        private AdView _adView;

        private readonly IInAppPurchaseService _inAppPurchaseService;
        private bool _disposed;

        private string BannerIdToUse = BannerWithMediationId;
        private const string BannerWithMediationId = "YOUR_ADMOB_BANNER_UNIT_ID";

        public PodcastAdDroidRenderer(Android.Content.Context context) : base(context)
        {
            _inAppPurchaseService = ServiceLocatorPodcast.InAppPurchaseService;
        }

        /// <summary>
        /// The request is kept so it can be disposed when Reload replaces it.
        /// </summary>
        private AdRequest _request;

        private static AdRequest CreateAdRequest()
        {
            AdRequest request = new AdRequest.Builder().Build();
            return request;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<AdControl> e)
        {
            base.OnElementChanged(e);

            // The purchase check comes first, so the element is hidden even when no native view
            // has been built.
            if (_inAppPurchaseService.ShouldRemoveAds)
            {
                if (Element is not null)
                    Element.IsVisible = false;
                return;
            }

            if (e.OldElement is not null || Element is null)
                return;

            // When a native control already exists, only a new ad load is needed.
            if (Control is not null)
            {
                Reload();
                return;
            }

            var layout = new LinearLayout(Context)
            {
                ContentDescription = "Ads container",
                Orientation = Orientation.Vertical,
                LayoutParameters = new LinearLayout.LayoutParams(-1, -1),

            };

            layout.SetMinimumHeight(51); // 50 on actual ad
            var cardParams = new Android.Views.ViewGroup.LayoutParams(-1, -1);

            _adView = new AdView(Context)
            {
                AdUnitId = BannerIdToUse,
                AdSize = AdSize.Banner,
                AdListener = _adListener = new MiroviaAdListener(this),
                Visibility = Android.Views.ViewStates.Visible
            };

            _adView.SetMinimumWidth(320); //320 as on actual ad
            layout.AddView(_adView, 0, cardParams);
            SetNativeControl(layout);
            Reload();
        }

        protected override void Dispose(bool disposing)
        {
            // The base dispose runs on every call. The _disposed guard only protects the ad view
            // teardown below.
            base.Dispose(disposing);

            if (_disposed)
                return;

            try
            {
                _disposed = true;

                // The ad view is removed from its layout before it is disposed.
                if (_adView?.Parent is LinearLayout linearLayout)
                    linearLayout.RemoveView(_adView);

                _adView?.Dispose();
                _adView = null;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Checks the purchase state again on every reload, so ads removed after a purchase are
        /// hidden on the next reload instead of being fetched.
        /// </summary>
        private void Reload()
        {
            if (_inAppPurchaseService.ShouldRemoveAds)
            {
                Control.Visibility = _adView.Visibility = Android.Views.ViewStates.Gone;
                Element.IsVisible = false;
                return;
            }

            Control.Visibility = Android.Views.ViewStates.Visible;

            if (_adListener is null)
                return;

            // Cleared until OnAdLoaded reports a successful load for the new request.
            _adListener.IsAdDisplayed = false;

            // The previous request is disposed only after the new one has been handed to LoadAd.
            var previousRequest = _request;
            _request = CreateAdRequest();
            _adView?.LoadAd(_request);
            previousRequest?.Dispose();
        }
    }

    /// <summary>
    /// Forwards ad load results to the renderer's element and records whether the latest ad has
    /// loaded.
    /// </summary>
    internal class MiroviaAdListener : AdListener
    {
        private readonly PodcastAdDroidRenderer _adControl;

        internal bool IsAdDisplayed { get; set; }

        public MiroviaAdListener(PodcastAdDroidRenderer adControl)
        {
            _adControl = adControl;
        }

        public override void OnAdFailedToLoad(LoadAdError p0)
        {
            base.OnAdFailedToLoad(p0);

            // The renderer's element may already be detached when the callback arrives.
            if (_adControl?.Element == null)
                return;

            _adControl.Element.IsAdVisible = false;
        }


        public override void OnAdLoaded()
        {
            base.OnAdLoaded();

            if (_adControl?.Element != null)
                _adControl.Element.IsAdVisible = true;

            // The flag is set even when the element is gone.
            IsAdDisplayed = true;
        }
    }
}
