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
        /// Set at the first launch and kept: the banner's displays count from it (10 days, then 30 more each), the incitation to donate too
        /// </summary>
        public static DateTime NextAskForRateDisplay
        {
            get => Preferences.Default.Get("RateMe_NextAskForRateDisplay", DateTime.MinValue);
            set => Preferences.Default.Set("RateMe_NextAskForRateDisplay", value);
        }

        public static int HowMuchDisplay
        {
            get => Preferences.Default.Get("RateMe_HowMuchDisplay", 0);
            set => Preferences.Default.Set("RateMe_HowMuchDisplay", value);
        }

        public static bool ShouldDisplayRateApp()
        {
            if (NextAskForRateDisplay == DateTime.MinValue)
            {
                NextAskForRateDisplay = DateTime.UtcNow;
                return false;
            }

            if (HowMuchDisplay >= MaxDisplay || DateTime.UtcNow < NextAskForRateDisplay.AddDays(10 + 30 * HowMuchDisplay))
            {
                return false;
            }

            HowMuchDisplay++;
            return true;
        }
    }
}
