using Microsoft.Maui.Storage;

namespace Podcasts.Services
{
    /// <summary>
    /// Decides when the "rate the app" banner shows: some days after the first launch, then again a month later, three times at most
    /// </summary>
    public static class RateAppManager
    {
        private const int MaxDisplay = 3;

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
                NextAskForRateDisplay = DateTime.UtcNow.AddDays(10);
                return false;
            }

            if (HowMuchDisplay >= MaxDisplay || DateTime.UtcNow < NextAskForRateDisplay)
            {
                return false;
            }

            HowMuchDisplay++;
            NextAskForRateDisplay = DateTime.UtcNow.AddDays(30);
            return true;
        }
    }
}
