namespace Podcasts.Helpers
{
    public static class DesignTimeHelper
    {
        /// <summary>
        /// True while design-time data may be shown (XAML previewer); the running app turns it off at start
        /// </summary>
        public static bool IsDesignMode { get; private set; } = true;

        public static void TurnOffDesignMode()
        {
            IsDesignMode = false;
        }
    }
}
