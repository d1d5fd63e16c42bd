/*
 * Runs the page that offers ad removal as a subscription or a one-time purchase. It creates its
 * own view model and uses it as the binding context. Purchase taps go to that view model, restore
 * goes straight to the purchase service, and the policy links open in the external browser. Every
 * way out, including the hardware back button, pops the modal.
 */
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific;
using Podcasts.Helpers;
using Podcasts.i18n;

namespace Podcasts
{
	public partial class DonationPage : ContentPage
	{
		public DonationViewModel ViewModel { get; private set; }

		public DonationPage()
		{
            InitializeComponent();

            // The same instance is kept in ViewModel so the handlers can call it directly while
            // the XAML bindings read it.
            BindingContext = ViewModel = new();

            NavigationPage.SetBackButtonTitle(this, string.Empty);
            On<iOS>().SetUseSafeArea(true);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

			ViewModel.AnalyticService.TrackPageView("DonationPage");
        }

        protected override bool OnBackButtonPressed()
        {
            ExitPage();
            // Returning true stops the default back handling, so the page always leaves through
            // ExitPage, which pops the modal stack.
            return true;
        }

        void ExitPage()
        {
			// IsLoading is raised as the page closes and is not cleared here, since the page is
			// leaving.
			ViewModel.IsLoading = true;
			Navigation.PopModalAsync();
        }

		void Handle_CloseIconTapped(object? sender, EventArgs e)
			=> ExitPage();

		/// <summary>
		/// The task is not awaited; the view model clears IsLoading itself in its finally block.
		/// </summary>
		void Handle_BuyRemoveAdsClicked(object? sender, EventArgs e)
			=> ViewModel.BuyRemoveAdsAsync();

        void Handle_BuyRemoveAdsForeverClicked(object? sender, EventArgs e)
            => ViewModel.BuyRemoveAdsForeverAsync();

        void Handle_RestoreClicked(object? sender, EventArgs e)
			=> ServiceLocatorPodcast.InAppPurchaseService.RestorePurchasesAsync();

		void Handle_PrivacyPolicyClicked(object? sender, EventArgs e)
			=> Browser.OpenAsync("http://podcast-app.example/blog/public/podcastPolicy.html", BrowserLaunchMode.External);

		void Handle_TosClicked(object? sender, EventArgs e)
			=> Browser.OpenAsync("http://podcast-app.example/blog/public/podcastTos.html", BrowserLaunchMode.External);
	}
}
