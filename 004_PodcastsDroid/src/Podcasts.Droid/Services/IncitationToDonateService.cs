/*
 * Decides whether to show a modal page asking for donations, shows it, and keeps its counters and
 * dates in Preferences. IsInIncitationMode derives a window from the first-launch date: off for
 * the first 100 days, then on for up to 15 days from a persisted start date, with the answer
 * cached per instance once decided. ManageIncitationToDonateAsync adds further limits on top of
 * that window. Once the home page exposes a navigation stack, it pushes the page and records the
 * display. Failures in either path are sent to analytics instead of propagating.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace Podcasts.Services
{
    public class IncitationToDonateService : IIncitationToDonateService
    {
        private const string HowMuchTimeDisplayedSettingsKey
            = "IncitationToDonateService_HowMuchTimeDisplayed";
        private const string LastDisplayDateSettingsKey
            = "IncitationToDonateService_LastDisplayDate";
        private const string StartDateSettingsKey
            = "IncitationToDonateService_IncitationModeStartDate";

        private bool _incitationToDonateDisplayedOnceForCurrentInstance = false;
        private bool _isInIncitationModeExceptionSentToAnalytics = false;
        private bool? _isInIncitationMode = null;

        public DateTime? GeFirstLaunchDate()
        {
            // A stored value of DateTime.MinValue counts as absent. In that case the method falls
            // back to the package's first install time, which Android reports in Unix milliseconds
            // and which is converted here to a UTC DateTime.
            var dateFromStorage = RateAppManager.NextAskForRateDisplay;
            if (dateFromStorage == DateTime.MinValue)
            {
                var context = Platform.CurrentActivity ?? Android.App.Application.Context;
                var firstInstallTimeMs = (context?.PackageManager?.GetPackageInfo(context.PackageName!, Android.Content.PM.PackageInfoFlags.MetaData))!.FirstInstallTime;
                var firstInstallTimeUtc = DateTimeOffset.FromUnixTimeMilliseconds(firstInstallTimeMs).UtcDateTime;
                return firstInstallTimeUtc;
            }
            else
            {
                return dateFromStorage;
            }
        }

        /// <summary>
        /// Total number of displays across launches; it reads as 0 when nothing has been stored
        /// yet.
        /// </summary>
        private int HowMuchTimeDisplayed
        {
            get => Preferences.Default.Get(HowMuchTimeDisplayedSettingsKey, 0);
            set => Preferences.Default.Set(HowMuchTimeDisplayedSettingsKey, value);
        }

        /// <summary>
        /// Stored as an ISO 8601 round-trip ("O") string and parsed with RoundtripKind, so a UTC
        /// value comes back as UTC; a missing or unparsable string yields null.
        /// </summary>
        public DateTime? LastDisplayDate
        {
            get
            {
                var r = Preferences.Get(LastDisplayDateSettingsKey, null);
                if (DateTime.TryParse(r, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
                {
                    return parsed;
                }

                return null;
            }
            private set
            {
                Preferences.Default.Set(LastDisplayDateSettingsKey, value?.ToString("O"));
            }
        }

        /// <summary>
        /// Date the 15-day window began, persisted the first time the mode is evaluated after the
        /// 100-day threshold; it uses the same string format as LastDisplayDate.
        /// </summary>
        public DateTime? IncitationModeStartDate
        {
            get
            {
                var r = Preferences.Get(StartDateSettingsKey, null);
                if (DateTime.TryParse(r, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
                {
                    return parsed;
                }

                return null;
            }
            private set
            {
                Preferences.Default.Set(StartDateSettingsKey, value?.ToString("O"));
            }
        }

        public bool IsInIncitationMode
        {
            get
            {
                // Only definite answers are cached; a null first-launch date or an exception
                // returns false without caching, so the next read evaluates again.
                if (_isInIncitationMode.HasValue)
                {
                    return _isInIncitationMode.Value;
                }

                try
                {
                    var firstLaunchDate = GeFirstLaunchDate();
                    if (firstLaunchDate.HasValue is false)
                    {
                        return false;
                    }

                    if ((DateTime.UtcNow - firstLaunchDate.Value).TotalDays < 100)
                    {
                        _isInIncitationMode = false;
                        return false;
                    }

                    // Example: first launch was 120 days ago and no start date is stored, so today
                    // is stored, t is 0 and the mode is on; read 16 days later in a new instance,
                    // t is 16 and the mode is off.
                    var startDate = IncitationModeStartDate ?? DateTime.UtcNow;
                    if (IncitationModeStartDate is null)
                    {
                        IncitationModeStartDate = startDate;
                    }

                    var t = (DateTime.UtcNow - IncitationModeStartDate.Value).TotalDays;
                    _isInIncitationMode = t <= 15;
                    return _isInIncitationMode.Value;
                }
                catch (Exception ex)
                {
                    // The flag limits analytics to one report per instance, even though the
                    // uncached failure is retried on every read.
                    if (_isInIncitationModeExceptionSentToAnalytics == false)
                    {
                        ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(IncitationToDonateService), nameof(IsInIncitationMode));
                        _isInIncitationModeExceptionSentToAnalytics = true;
                    }

                    return false;
                }
            }
        }

        public async Task ManageIncitationToDonateAsync()
        {
            try
            {
                if (_incitationToDonateDisplayedOnceForCurrentInstance)
                {
                    return;
                }

                if (IsInIncitationMode is false)
                {
                    return;
                }

                // At most four displays ever, and at least two days apart: a gap of 1.9 days
                // returns early.
                if (HowMuchTimeDisplayed >= 4)
                {
                    return;
                }

                var now = DateTime.UtcNow;
                if (LastDisplayDate.HasValue)
                {
                    if ((now - LastDisplayDate.Value).TotalDays < 2)
                    {
                        return;
                    }
                }

                // Polls up to 10 times, 2.5 s apart (about 25 s in all), for a selected
                // NavigationPage on HomePage.Instance; if none appears, nothing is recorded, so a
                // later call can try again.
                var counter = 0;
                while (counter < 10)
                {
                    await Task.Delay(2500);
                    counter++;
                    var currentVisibleNavigation = (HomePage.Instance?.SelectedItem as NavigationPage)?.Navigation;
                    if (currentVisibleNavigation is not null)
                    {
                        await currentVisibleNavigation.PushModalAsync(new IncitationToDonatePage());
                        _incitationToDonateDisplayedOnceForCurrentInstance = true;
                        // now was captured before the polling delays, so the stored date is when
                        // the check started, not when the page appeared.
                        LastDisplayDate = now;
                        HowMuchTimeDisplayed = HowMuchTimeDisplayed + 1;
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                ErrorManagementService.RecordExceptionForAnalytic(e, nameof(IncitationToDonateService), nameof(ManageIncitationToDonateAsync));
            }
        }
    }
}
