/*
 * Chooses which of three assignable MAUI templates draws each flattened episode-list entry:
 * episodes, ads, or otherwise group headers.
 */
using Microsoft.Maui.Controls;

namespace Podcasts.Pages.EpisodesList
{
    public class EpisodeListItemDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ItemDataTemplate { get; set; }

        public DataTemplate GroupHeaderDataTemplate { get; set; }

        public DataTemplate AdDataTemplate { get; set; }

        public EpisodeListItemDataTemplateSelector() : base()
        {
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Items must be EpisodeListFlattenedItem; any other type throws on this cast.
            var episodeItem = (EpisodeListFlattenedItem)item;
            // Checked first, so an item flagged as both episode and ad still gets the episode
            // template.
            if (episodeItem.IsEpisode)
            {
                return ItemDataTemplate;
            }

            return !episodeItem.IsAd ? GroupHeaderDataTemplate : AdDataTemplate;
        }
    }
}
