/*
 * A list of podcast view models carrying a heading and an ad flag; Episodes returns this same
 * list, and IsNotAd negates IsAd.
 */
namespace Podcasts.Pages.PodcastsList;

public class PodcastGroup : List<PodcastViewModel>
{
    public PodcastGroup()
    {

    }

    public PodcastGroup(IEnumerable<PodcastViewModel> seed)
        : base(seed)
    {

    }
    
    public string Heading { get; set; }
    public bool IsAd { get; set; }
    public bool IsNotAd => !IsAd;
    
    public List<PodcastViewModel> Episodes => this; // To avoid refactoring in Podcastlists

    public bool IsNotFirstGroup { get; set; }
}
