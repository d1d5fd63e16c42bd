/*
 * Base class for view models. It supplies an analytics service read from the static locator, a
 * loading flag with an inverted partner for bindings, a stored language preference and a
 * cancellation source for each page visit. The public navigation hooks wrap virtual Core methods.
 * Arriving on a page recreates OnPageCts before the override runs, and leaving by going back
 * cancels it. Work started with that token during a visit therefore stops when the user navigates
 * back.
 */
using Podcasts.Helpers;
using Podcasts.MVVM;
using Podcasts.MVVM.NavigationFramework;
using Podcasts.Services;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace Podcasts.Infra
{
    public class BaseViewModel : BindableBase
    {
        private readonly Task _fakeTask = Task.FromResult(true);
        /// <summary>
        /// Lazy, so the culture lookup runs at most once per instance. The last dash-separated part
        /// of the UI culture name, upper-cased, must equal an available language code. For example,
        /// "fr-FR" tries "FR" and "en" tries "EN". With no match, or no culture name, the code is
        /// "US".
        /// </summary>
        private readonly System.Lazy<string> _languageDefaultValue = new(() => Constants.AvailableLanguages.FirstOrDefault(it => it.Code == CultureInfo.CurrentUICulture?.Name?.Split('-')?.LastOrDefault()?.ToUpper())?.Code ?? "US");

        public BaseViewModel()
        {
            AnalyticService = ServiceLocatorPodcast.AnalyticsService;
        }

        public IAnalyticService AnalyticService { get; set; }

        public bool IsUserOnPage { get; set; }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                // IsNotLoading is raised only when IsLoading actually changed, which keeps both
                // bindings in step.
                if (SetProperty(ref _isLoading, value))
                    RaisePropertyChanged(nameof(IsNotLoading));
            }
        }

        public bool IsNotLoading => !IsLoading;

        public string LanguageCodeToUse
        {
            // Read from app preferences on every get. The lazy default applies only while nothing
            // is stored under the key.
            get => Microsoft.Maui.Storage.Preferences.Default.Get("LanguageCodeToUse", _languageDefaultValue.Value);
            set => Microsoft.Maui.Storage.Preferences.Default.Set("LanguageCodeToUse", value);
        }

        protected CancellationTokenSource OnPageCts { get; private set; }

        /// <summary>
        /// Disposes the previous source without cancelling it, so tokens handed out earlier are not
        /// signalled by this call.
        /// </summary>
        protected void RefreshOnPageCts()
        {
            OnPageCts?.Dispose();
            OnPageCts = new CancellationTokenSource();
        }

        #region Navigation - Lifecycle Hooks

        public Task NavigatedBackTooAsync()
        {
            return OnNavigatedToAsync(PageNavigationMode.Back);
        }

        public Task OnNavigatedBackAsync()
        {
            return OnNavigatedToAsync(PageNavigationMode.Back, new Dictionary<string, string>());
        }

        private async Task OnNavigatedToAsync(PageNavigationMode navMode, IDictionary<string, string> context = null)
        {
            RefreshOnPageCts();

            // Returns control to the caller before the override starts.
            await Task.Yield();

            await OnNavigatedToCoreAsync(navMode, context);
        }

        /// <summary>
        ///     Override this method in your view model to customize navigation behavior.
        /// </summary>
        protected virtual Task OnNavigatedToCoreAsync(PageNavigationMode navMode, IDictionary<string, string> context)
        {
            return _fakeTask;
        }

        public Task OnNavigatedFromAsync(PageNavigationMode navMode)
        {
            IsUserOnPage = false;

            // Only a back navigation cancels. Navigating forward leaves the token live. After the
            // cancel, the disposed source stays assigned until RefreshOnPageCts replaces it.
            if (OnPageCts != null && !OnPageCts.IsCancellationRequested && navMode == PageNavigationMode.Back)
            {
                OnPageCts.Cancel();
                OnPageCts.Dispose();
            }

            return OnNavigatedFromCoreAsync(navMode);
        }

        /// <summary>
        ///     Override this method in your view model to customize navigation behavior.
        /// </summary>
        protected virtual Task OnNavigatedFromCoreAsync(PageNavigationMode navMode)
        {
            return _fakeTask;
        }

        #endregion
    }
}
