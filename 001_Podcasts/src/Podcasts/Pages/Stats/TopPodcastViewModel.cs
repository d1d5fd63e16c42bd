/*
 * Wraps one podcast entry with its rank and listen count for the top list, and derives a title and
 * a pluralised listen label.
 */
using Podcasts.Domain;
using Podcasts.i18n;
using Podcasts.MVVM;

namespace Podcasts.Pages.Stats;

public class TopPodcastViewModel : BindableBase
{
    public InfoOnHome? Data { get; set; }
    public int Index { get; set; }

    public int HowMuchListened { get; }
    /// <summary>
    /// Counts above 1 pick the plural format and the "s" suffix, while 0 and 1 use the singular
    /// format.
    /// </summary>
    public string HowMuchListenedLabel => string.Format(HowMuchListened > 1 ? Translations.Stats_TopPodcastEpisodeListenedFormatPlural : Translations.Stats_TopPodcastEpisodeListenedFormat, HowMuchListened, HowMuchListened > 1 ? "s" : string.Empty);

    public string? CuratedTitle => Data?.PodcastTitle;

    TopPodcastViewModel(InfoOnHome infoOnHome)
    {
        Data = infoOnHome;
    }

    public TopPodcastViewModel(InfoOnHome podcast, int index, int howMuchListened) : this(podcast)
    {
        Index = index;
        HowMuchListened = howMuchListened;
    }
}
