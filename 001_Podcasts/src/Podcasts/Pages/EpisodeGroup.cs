/*
 * Holds episode view models as one bindable list with a heading and flags marking it as a real
 * group, a load-more entry or an ad; Episodes returns the group itself.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Podcasts.Pages
{
	public class EpisodeGroup : ObservableCollection<PodcastEpisodeViewModel>
	{
		public EpisodeGroup()
        {
		}

		public EpisodeGroup(IEnumerable<PodcastEpisodeViewModel> seed, bool isRealGroup) : base(seed)
        {
			IsRealGroup = isRealGroup;
        }

		/// <summary>
		/// Chains with isRealGroup true, so any group built with a heading counts as real.
		/// </summary>
		public EpisodeGroup(IEnumerable<PodcastEpisodeViewModel> seed, string heading) : this(seed, true)
		{
			Heading = heading;
		}

		public EpisodeGroup(string heading)
		{
			Heading = heading;
			IsRealGroup = true;
		}

		public string Heading { get; set; }
		public bool IsRealGroup { get; set; }

		public bool IsLoadMore { get; set; }

		public bool IsAd { get; set; }
		public bool IsNotAd => !IsAd;

		public ObservableCollection<PodcastEpisodeViewModel> Episodes => this;
	}
}
