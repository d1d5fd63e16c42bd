namespace Podcasts.Pages
{
    /// <summary>
    /// A page at the root of a tab of the home page
    /// </summary>
    public interface IPodcastPage
    {
        /// <summary>
        /// Its tab was selected: the page loads or refreshes its content
        /// </summary>
        void Selected();

        /// <summary>
        /// The app menu is about to open over the page
        /// </summary>
        void OpeningAppMenu();
    }
}
