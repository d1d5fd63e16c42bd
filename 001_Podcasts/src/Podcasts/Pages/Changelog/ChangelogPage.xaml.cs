/*
 * Rebuilds the changelog page each time it appears. It shows the installed version, then a heading
 * and body for each release entry found by reflecting over the generated Changelog resource class,
 * sorted by property name in descending order. After the entries it adds debug toggles and a label
 * showing diagnostic state. The back button and the close icon both pop the page as a modal.
 */
using Microsoft.Maui.Controls;
using Podcasts.Helpers;
using Podcasts.Infra;
using Podcasts.Services;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Podcasts
{
    public partial class ChangelogPage : ContentPage
    {
        public ChangelogPage()
        {

            InitializeComponent();
            // An empty title here means pages pushed on top of this one show no back-button text.
            NavigationPage.SetBackButtonTitle(this, string.Empty);
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();
            ServiceLocatorPodcast.AnalyticsService.TrackPageView(nameof(ChangelogPage));

            // OnAppearing runs on every display, so the old children are cleared first; without
            // this each visit would append a duplicate set of entries.
            ChangeLogItemsContainer.Children.Clear();

            ChangeLogItemsContainer.Children.Add(new Label()
            {
                Text = $"You are using version {AppInfo.Version} - {AppInfo.BuildString}.",
                TextColor = ThemeHelper.ForegroundColor
            });

            // Read-only properties of the resource class are its string entries. ResourceManager
            // is also read-only, so it is excluded by name. Culture has a setter, so the CanWrite
            // check drops it.
            var properties = typeof(i18n.Changelog.Changelog)
                .GetProperties()
            .Where(p => (p.CanWrite == false && p.Name != "ResourceManager"))
                .Select(p => p.Name)
                .ToList();
            // The names are compared as text, so numeric parts are not compared as numbers:
            // "Version_1_10" sorts before "Version_1_2". Reversing the list then puts
            // "Version_1_2" first.
            properties.Sort();
            properties.Reverse();

            foreach (var version in properties)
            {
                // For example, "Version03_1" becomes "version03_1", then "version03.1", then
                // "03.1", and finally "3.1".
                var cleanVersion = version.ToLowerInvariant().Replace("_", ".").Replace("version", string.Empty).TrimStart('0');
                var label = new Label()
                {
                    Text = "VERSION " + cleanVersion,
                    TextColor = ThemeHelper.MainColor,
                    Margin = new Thickness(0, 15, 0, 0)
                };
                ChangeLogItemsContainer.Children.Add(label);

                // The body is looked up by the same property name through the ResourceManager,
                // using the resource class's current Culture.
                var labelTexts = new Label()
                {
                    Text = i18n.Changelog.Changelog.ResourceManager.GetString(version, i18n.Changelog.Changelog.Culture),
                    TextColor = ThemeHelper.ForegroundColor
                };
                ChangeLogItemsContainer.Children.Add(labelTexts);
            }

            // Any exception while building the debug section is swallowed. The changelog entries
            // added above stay on the page, and the debug controls added before the failure remain
            // too.
            try
            {
				var languageLabel = new Label()
				{
					Text = "\n" + "DEBUG " + System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToUpperInvariant(),
					TextColor = ThemeHelper.MainColor,
					Margin = new Thickness(0, 15, 0, 0)
				};
				ChangeLogItemsContainer.Children.Add(languageLabel);

				var debugButton = new Button()
				{
					Text = $"Enable Debug mode (current = {SettingsService.IsDebugEnabled})",
					TextColor = ThemeHelper.MainColor,
					Margin = new Thickness(0, 15, 0, 0),
					BackgroundColor = ThemeHelper.ForegroundGrayColor
				};
				// Each click flips the stored flag and then rewrites the button text from the new
				// value. The toast task is not awaited.
				debugButton.Clicked += (s, e) =>
				{
					SettingsService.IsDebugEnabled = !SettingsService.IsDebugEnabled;
					debugButton.Text = $"Enable Debug  (current = {SettingsService.IsDebugEnabled})";
					ServiceLocatorPodcast.MessageService.DisplayToastAsync($"IsDebugEnabled toggled to {SettingsService.IsDebugEnabled}");
				};
				ChangeLogItemsContainer.Children.Add(debugButton);

				var debugSynchroButton = new Button()
				{
					Text = $"Enable Debug Synchro (current = {SettingsService.IsDebugSynchroEnabled})",
					TextColor = ThemeHelper.MainColor,
                    Margin = new Thickness(0, 4, 0, 0),
					BackgroundColor = ThemeHelper.ForegroundGrayColor
				};
				debugSynchroButton.Clicked += (s, e) =>
				{
					SettingsService.IsDebugSynchroEnabled = !SettingsService.IsDebugSynchroEnabled;
					debugSynchroButton.Text = $"Enable Debug Synchro (current = {SettingsService.IsDebugSynchroEnabled})";
					ServiceLocatorPodcast.MessageService.DisplayToastAsync($"IsDebugSynchroEnabled toggled to {SettingsService.IsDebugSynchroEnabled}");
				};
				ChangeLogItemsContainer.Children.Add(debugSynchroButton);

				// The four sync timestamps are converted to local time and formatted with the
				// short general "g" pattern.
				var debugLabel = new Label()
				{
					Text = $"IsInThankYouMode={ServiceLocatorPodcast.IncitationToDonateService.IsInIncitationMode}\n"
					+ $"ThankYou_LastDisplayDate={ServiceLocatorPodcast.IncitationToDonateService.LastDisplayDate}\n"
					+ $"ThankYou_StartDate={ServiceLocatorPodcast.IncitationToDonateService.IncitationModeStartDate}\n"
					+ $"ThankYou_FirstLaunchDate={ServiceLocatorPodcast.IncitationToDonateService.GeFirstLaunchDate()}\n\n"

					+ $"NextAskForRateDisplay={RateAppManager.NextAskForRateDisplay}\n"
					+ $"RateMe_HowMuchDisplay={RateAppManager.HowMuchDisplay}\n\n"

					+ $"LastBackgroundSyncTryDate={SynchronizationService.LastBackgroundSyncTryDate.ToLocalTime():g}\n"
					+ $"LastSuccessFullBackgroundSyncDate={SynchronizationService.LastSuccessFullBackgroundSyncDate.ToLocalTime():g}\n"

					+ $"LastSyncTryDate={SynchronizationService.LastSyncTryDate.ToLocalTime():g}\n"
					+ $"LastSuccessFullSyncDate={SynchronizationService.LastSuccessFullSyncDate.ToLocalTime():g}\n"

					+ $"LastBackgroundSyncError={SynchronizationService.LastBackgroundSyncError}",

					TextColor = ThemeHelper.ForegroundColor
				};
				ChangeLogItemsContainer.Children.Add(debugLabel);

            }
            catch { }
        }

        protected override bool OnBackButtonPressed()
        {
            ExitPage();
            // Returning true consumes the hardware back press, so the default navigation does not
            // also run.
            return true;
        }

        private void ExitPage()
        {
            Navigation.PopModalAsync();
        }

        private void Handle_CloseIconTapped(object sender, System.EventArgs e)
        {
            ExitPage();
        }
    }
}
