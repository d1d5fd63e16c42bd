/*
 * Wraps a podcast search result for display, deriving a curated title, an episode-count text and a
 * genre-and-author line once, when a constructor assigns the podcast. Library membership can
 * change later, and each change also announces the subscribe/unsubscribe toggle text so bound
 * views refresh it. The constructors chain, so the podcast is set first, then the library flag,
 * then the index.
 */
using CommunityToolkit.Maui;
using Podcasts.Domain;
using Podcasts.i18n;
using Podcasts.MVVM;


namespace Podcasts.Pages
{
    public class SearchResultViewModel : BindableBase
    {
        private bool _isInLibrary;
        private readonly Podcast _data;
        private string _curatedTitle;
        private string _numberOfEpisodes;
        private string _categoryAndAuthor;

        public Podcast Data
        {
            get => _data;
            private init
            {
                if(SetProperty(ref _data, value))
                {
                    // Strips the author from either end of the title, so the title "Tech Talk -
                    // Jane" with the author "Jane" becomes "Tech Talk".
                    CuratedTitle = Data?.Title
                        ?.Replace(" - " + Data?.Author, string.Empty)
                        ?.Replace(Data?.Author + " - ", string.Empty);
                    // A count of zero gives empty text, and a count of 1 uses the singular format.
                    // A count of 12 uses the plural format, with 12 and "s" as its arguments.
                    NumberOfEpisodes = Data?.LastSeenTrackCount == 0 ? string.Empty :
                        string.Format(
                            Data?.LastSeenTrackCount <= 1 ? Translations.Podcast_AtLeastXEpisode : Translations.Podcast_AtLeastXEpisodePlural,
                            Data?.LastSeenTrackCount,
                            Data?.LastSeenTrackCount <= 1 ? "" : "s"
                        );
                    CategAndAuthor = Data?.Genres + " - " + Data?.Author;
                }
            }
        }
        public bool IsInLibrary
        {
            get => _isInLibrary;
            set 
            {
                if(SetProperty(ref _isInLibrary, value))
                {
                    // The toggle text is computed from this flag and has no setter of its own, so
                    // its change must be announced here for bindings to re-read it.
                    RaisePropertyChanged(nameof(IsInLibraryToggleText));
                }
            }
        }
        public string IsInLibraryToggleText => IsInLibrary ? Translations.SearchResult_Podcast_Unsubscribe : Translations.SearchResult_Podcast_Subscribe;

        public string CuratedTitle
        {
            get => _curatedTitle;
            set => SetProperty(ref _curatedTitle, value);
        }
        public string IsExplicitLetter => Data.IsExplicit ? "E" : string.Empty;

        public string NumberOfEpisodes { get => _numberOfEpisodes; set => SetProperty(ref _numberOfEpisodes, value); }
        public string CategAndAuthor { get => _categoryAndAuthor; set => SetProperty(ref _categoryAndAuthor, value); }

        public SearchResultViewModel(Podcast podcast)
        {
            Data = podcast;
        }

        public SearchResultViewModel(Podcast podcast, bool isInLibrary) : this(podcast) 
        {
            IsInLibrary = isInLibrary;
        }

        public SearchResultViewModel(Podcast podcast, bool isInLibrary, int index) : this(podcast, isInLibrary)
        {
            Index = index;
        }

        public int Index { get; set; }
    }
}
