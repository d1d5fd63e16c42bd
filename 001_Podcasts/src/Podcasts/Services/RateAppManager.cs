using Microsoft.Maui.Storage;

namespace Podcasts.Services
{
    /// <summary>
    /// Decides when the "rate the app" banner shows: some days after the first launch, then again a month later, three times at most
    /// </summary>
    public static class RateAppManager
    {
        private const int MaxDisplay = 3;

        /// <summary>
        /// Set at the first launch and kept as it is: the incitation to donate counts from it too
        /// </summary>
        public static DateTime FirstLaunchDate
        {
            get => Preferences.Default.Get("RateMe_FirstLaunchDate", DateTime.MinValue);
            set => Preferences.Default.Set("RateMe_FirstLaunchDate", value);
        }

        public static DateTime NextAskForRateDisplay => FirstLaunchDate.AddDays(10 + 30 * HowMuchDisplay);

        public static int HowMuchDisplay
        {
            get => Preferences.Default.Get("RateMe_HowMuchDisplay", 0);
            set => Preferences.Default.Set("RateMe_HowMuchDisplay", value);
        }

        public static bool ShouldDisplayRateApp()
        {
            if (FirstLaunchDate == DateTime.MinValue)
            {
                FirstLaunchDate = DateTime.UtcNow;
                return false;
            }

            if (HowMuchDisplay >= MaxDisplay || DateTime.UtcNow < NextAskForRateDisplay)
            {
                return false;
            }

            HowMuchDisplay++;
            return true;
        }
    }
}
