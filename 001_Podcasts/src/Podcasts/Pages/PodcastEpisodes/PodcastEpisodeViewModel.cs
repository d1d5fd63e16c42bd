/*
 * Presents one podcast episode to list pages and carries out the user's actions on it. The
 * constructors store the episode and its parent podcast, fill the title and description caches,
 * attach to any download already running for the episode's Guid, and subscribe weakly to download
 * deletions. Display properties build text from the episode data, the audio service's play queue
 * and settings, and several cache their result in nullable fields that
 * FetchDescriptionIfNeededAsync clears after reloading the episode. Actions such as PlayAsync,
 * AddToQueueAsync and DownloadAsync call the audio and download services, then raise change
 * notifications so bound views re-read the dependent properties.
 */
using System.Globalization;
using Podcasts.DataAccess;
using Podcasts.Domain;
using Podcasts.Domain.Enums;
using Podcasts.Helpers;
using Podcasts.Helpers.WeakSubscription;
using Podcasts.i18n;
using Podcasts.Infra;
using Podcasts.Models;
using Podcasts.MVVM;
using Podcasts.Pages.DownloadedEpisodes;
using Podcasts.Services;
using System.Linq;

namespace Podcasts.Pages
{
    public class PodcastEpisodeViewModel : BindableBase
    {
        /// <summary>
        /// Joins the parts of composed text such as date, duration, downloaded state and play-queue
        /// state; it is also removed, together with the podcast title, from subtitles and
        /// descriptions.
        /// </summary>
        private const string _Separator = " - ";
        private const string _Space = " ";
        /// <summary>
        /// Names passed to RaisePropertyChanged by Refresh and by the IsDownloaded setter to notify
        /// the play-queue and WholeText bindings.
        /// </summary>
        private const string IsInThePlayqueuePropertyName = nameof(IsInThePlayqueue);
        private const string IsNotInThePlayqueuePropertyName = nameof(IsNotInThePlayqueue);
        private const string ToggleInThePlayqueueLabelPropertyName = nameof(ToggleInThePlayqueueLabel);
        private const string IsInThePlayqueueSeparatorPropertyName = nameof(IsInThePlayqueueSeparator);
        private const string IsInThePlayqueueTextPropertyName = nameof(IsInThePlayqueueText);
        private const string WholeTextPropertyName = nameof(WholeText);
        /// <summary>
        /// Resolved once, when the type is first used, and shared by all instances; only
        /// IsInThePlayqueue reads it, while the action methods resolve the service again on each
        /// call.
        /// </summary>
        private static IAudioService AudioService { get; } = ServiceLocatorPodcast.AudioService;
        /// <summary>
        /// Non-null while a download for this episode is being tracked; DownloadAsync clears it
        /// when the wait ends, whether it succeeded or threw.
        /// </summary>
        private Download _currentDownload;

        /// <summary>
        /// Null means not yet known: the list-based constructor leaves it null so the IsDownloaded
        /// getter computes it from the downloaded items on first read.
        /// </summary>
        private bool? _isDownloaded;
        private bool _isListened;
        /// <summary>
        /// Cached result of the HTML check on the description; reset to null when the description
        /// is reloaded.
        /// </summary>
        private bool? _isHtmlDescription;
        /// <summary>
        /// Read only by DateToDisplay; when true, no duration is appended to the date text.
        /// </summary>
        public bool DoNotDisplayDurationInDate { get; set; }

        /// <summary>
        /// When true, DateToDisplay shows the today or yesterday text without the short time.
        /// </summary>
        public bool DoNotDisplayTimeInDate { get; set; }

        /// <summary>
        /// Replaced by FetchDescriptionIfNeededAsync when the episode is reloaded from local
        /// storage.
        /// </summary>
        public PodcastEpisode Data
        {
            get;
            private set;
        }

        /// <summary>
        /// May be null; FetchParentPodcastIfNeededAsync loads it by the episode's PodcastId, while
        /// PlayAsync looks the podcast up without storing it here.
        /// </summary>
        public Podcast ParentPodcast
        {
            get;
            private set;
        }

        /// <summary>
        /// Set only by the list-based constructor; read by IsDownloaded only while that property's
        /// cached value is still null.
        /// </summary>
        private readonly List<DownloadedItem> _downloadedItems;

        /// <summary>
        /// Takes the downloaded state as given, so the downloaded-items list stays null and is not
        /// read. PrecomputeFieldWithoutHtml fills the title and description caches first; a null
        /// isListened leaves the flag false. The DownloadDeleted subscription lets a deletion
        /// elsewhere reset this instance's download state.
        /// </summary>
        public PodcastEpisodeViewModel(Podcast parent, PodcastEpisode episode, bool isDownloaded, bool? isListened = null)
        {
            ParentPodcast = parent;
            Data = episode;
            PrecomputeFieldWithoutHtml();
            _isDownloaded = isDownloaded;
            SetDownload();
            if (isListened != null)
            {
                _isListened = (bool)isListened;
            }

            EpisodeDownloadService.Instance.WeakSubscribe<EpisodeDownloadService, string>(nameof(EpisodeDownloadService.DownloadDeleted), OnDownloadRemoved);
        }

        /// <summary>
        /// Leaves the downloaded state unknown, to be resolved from downloadedItems on the first
        /// IsDownloaded read, so that list must then be non-null. The title cache is filled before
        /// SetDownload and the description cache after it.
        /// </summary>
        public PodcastEpisodeViewModel(Podcast parent, PodcastEpisode episode, List<DownloadedItem> downloadedItems)
        {
            ParentPodcast = parent;
            Data = episode;
            if (_titleNoHtml == null)
            {
                _titleNoHtml = StringHelpers.RemoveHtml(episode?.Title);
            }
            _downloadedItems = downloadedItems;
            SetDownload();
            PrecomputeFieldWithoutHtml();

            EpisodeDownloadService.Instance.WeakSubscribe<EpisodeDownloadService, string>(nameof(EpisodeDownloadService.DownloadDeleted), OnDownloadRemoved);
        }

        /// <summary>
        /// Handler for DownloadDeleted; the string is an episode Guid, and events for other
        /// episodes are ignored. Clearing CurrentDownload also raises IsDownloading, and setting
        /// IsDownloaded false notifies the dependent text properties.
        /// </summary>
        private void OnDownloadRemoved(object? sender, string episodeId)
        {
            if (Data.Guid != episodeId)
            {
                return;
            }

            CurrentDownload = null;
            IsDownloaded = false;
        }

        /// <summary>
        /// Attaches this instance to a download the service already holds for the same Guid; with
        /// no match nothing happens. DownloadAsync is not awaited, so the caller continues while it
        /// waits, and because the episode is already in Downloads it skips the analytics event and
        /// the automatic play-queue addition.
        /// </summary>
        private void SetDownload()
        {
            if (EpisodeDownloadService.Instance.Downloads.Count > 0 && EpisodeDownloadService.Instance.Downloads.Any(dl => dl.TargetEpisode.Guid == Data.Guid))
            {
                DownloadAsync("just setting the existing dld info");
            }
        }

        /// <summary>
        ///     Can be used to test if the object is currently downloading/downloaded
        /// </summary>
        public Download CurrentDownload
        {
            // The setter raises IsDownloading only when the reference actually changes.
            get => _currentDownload;
            private set
            {
                if (SetProperty(ref _currentDownload, value))
                {
                    RaisePropertyChanged(nameof(IsDownloading));
                }
            }
        }

        public bool IsDownloading => CurrentDownload != null;


        /// <summary>
        ///     In bytes, -1 if not downloaded
        /// </summary>


        public long Size
        {
            get => _size;
            // Raises DisplayableSize on every assignment, even when the value is unchanged.
            internal set
            {
                _size = value;
                RaisePropertyChanged(nameof(DisplayableSize));
            }
        }

        public string DisplayableSize => DownloadedEpisodes.DownloadedEpisodesViewModel.FormatSize(Size);
        private long _size = -1;

        public bool IsDownloaded
        {
            // On the first read with an unknown state, searches for a downloaded item whose Guid
            // matches the episode and stores the answer, so later reads skip the search.
            get => _isDownloaded ?? (_isDownloaded = _downloadedItems.Any(d => d.Guid == Data.Guid)).Value;
            // Used for restoring the downloaded episode from outside of this instance
            set
            {
                // A real change notifies every text and flag built from the downloaded state,
                // including WholeText and the play-queue separator, which read it too.
                if (SetProperty(ref _isDownloaded, value))
                {
                    RaisePropertyChanged(WholeTextPropertyName);
                    RaisePropertyChanged(nameof(IsDownloadedAndHaveDuration));
                    RaisePropertyChanged(nameof(IsDownloadedSeparator));
                    RaisePropertyChanged(nameof(IsDownloadedText));
                    RaisePropertyChanged(IsInThePlayqueueSeparatorPropertyName);
                }
            }
        }

        /// <summary>
        /// Example: downloaded with a parsable duration gives the separator; downloaded with no
        /// duration, or not downloaded at all, gives a single space.
        /// </summary>
        public string IsDownloadedSeparator
        {
            get
            {
                if (IsDownloadedAndHaveDuration)
                {
                    return _Separator;
                }

                return _Space;
            }
        }

        public string IsDownloadedText
        {
            get
            {
                if (!IsDownloaded)
                {
                    return string.Empty;
                }

                return Translations.Episode_Downloadedd;
            }
        }

        /// <summary>
        ///     For TTS
        /// </summary>
        public string WholeText => $"{DurationAsString}{IsDownloadedSeparator}{IsDownloadedText}{IsInThePlayqueueSeparator}{IsInThePlayqueueText}";

        /// <summary>
        /// Empty when the episode is not queued, and also when nothing precedes it, meaning no
        /// duration and not downloaded. Example for WholeText: not downloaded, with a duration, and
        /// queued gives the duration, a space, empty downloaded text, the separator, then the
        /// queued label.
        /// </summary>
        public string IsInThePlayqueueSeparator
        {
            get
            {
                if ((string.IsNullOrEmpty(DurationAsString) && !IsDownloaded) || !IsInThePlayqueue)
                {
                    return string.Empty;
                }

                return _Separator;
            }
        }

        public string IsInThePlayqueueText
        {
            get
            {
                if (!IsInThePlayqueue)
                {
                    return string.Empty;
                }

                return Translations.EpisodesList_Episode_InThePlayqueue;
            }
        }

        /// <summary>
        /// Decides between separator and space in IsDownloadedSeparator.
        /// </summary>
        public bool IsDownloadedAndHaveDuration => IsDownloaded && !string.IsNullOrEmpty(DurationAsString);

        public bool IsListened
        {
            get => _isListened;
            set
            {
                // A real change updates the title's look and the toggle label, which all derive
                // from this flag.
                if (SetProperty(ref _isListened, value))
                {
                    RaisePropertyChanged(nameof(IsNotListened));
                    RaisePropertyChanged(nameof(ToggleListenedLabel));
                    RaisePropertyChanged(nameof(OpacityOfTitle));
                    RaisePropertyChanged(nameof(FontAttributesOfTitle));
                }
            }
        }

        /// <summary>
        /// When listened episodes are grouped separately the title always keeps full opacity;
        /// otherwise a listened title is dimmed to 0.7.
        /// </summary>
        public float OpacityOfTitle => SettingsService.PutListenedEpisodesInASeparateGroup
            ? 1f
            : IsListened ? 0.7f : 1f;

        /// <summary>
        /// Same rule for weight: always bold when listened episodes are grouped apart, otherwise
        /// regular once listened.
        /// </summary>
        public FontAttributes FontAttributesOfTitle => SettingsService.PutListenedEpisodesInASeparateGroup
            ? FontAttributes.Bold
            : IsListened ? FontAttributes.None : FontAttributes.Bold;

        public bool IsNotListened => !IsListened;

        public string ToggleListenedLabel => IsNotListened
            ? Translations.EpisodesList_Episode_SetAsListened
            : Translations.EpisodesList_Episode_SetAsNotListened;

        /// <summary>
        /// False when the description is null; otherwise the HTML check runs once and its result is
        /// cached until the description is reloaded.
        /// </summary>
        public bool IsHtmlDescription => Data?.Description is string description && (_isHtmlDescription ?? (_isHtmlDescription = StringHelpers.IsHtmlDescription(description))).Value;

        public string DescriptionNoHtml
        {
            get
            {
                // A cached value, including an empty string, is returned at once; null means not
                // computed yet.
                if (_descriptionNoHtmlCache != null)
                {
                    return _descriptionNoHtmlCache;
                }

                try
                {
                    if (Data == null)
                    {
                        _descriptionNoHtmlCache = string.Empty;
                        return _descriptionNoHtmlCache;
                    }

                    // Removes the separator plus the podcast title from the subtitle; with no
                    // parent title the pattern is the separator alone, so every separator in the
                    // subtitle is removed.
                    var parentPodcastTitle = ParentPodcast?.Title ?? string.Empty;
                    var subtitle = Data.Subtitle?.Replace(_Separator + parentPodcastTitle, string.Empty);
                    string? description;
                    // The subtitle is preferred; the description, with the same suffix removed and
                    // HTML stripped, is used when the subtitle is empty or equals the episode or
                    // podcast title ignoring case. Example: a subtitle equal to the episode title
                    // in other casing falls back to the description.
                    if (string.IsNullOrEmpty(subtitle) || string.Equals(subtitle, Data.Title, StringComparison.OrdinalIgnoreCase) || string.Equals(subtitle, parentPodcastTitle, StringComparison.OrdinalIgnoreCase))
                    {
                        description = Data.Description?.Replace(_Separator + parentPodcastTitle, string.Empty).RemoveHtml();
                    }
                    else
                    {
                        description = subtitle?.RemoveHtml();
                    }

                    // A result exactly equal to the episode or podcast title, compared
                    // case-sensitively here, becomes an empty cached string.
                    if (description == Data.Title || description == parentPodcastTitle)
                    {
                        _descriptionNoHtmlCache = string.Empty;
                        return _descriptionNoHtmlCache;
                    }

                    _descriptionNoHtmlCache = description;
                    return description;
                }
                catch (Exception e)
                {
                    // Any failure is recorded and the empty string below is cached, so the
                    // computation is not retried.
                    ErrorManagementService.RecordExceptionForAnalytic(e, nameof(PodcastEpisodeViewModel), nameof(DescriptionNoHtml));
                }

                _descriptionNoHtmlCache = string.Empty;
                return string.Empty;
            }
        }

        /// <summary>
        /// Same choice between subtitle and description as DescriptionNoHtml, except that the
        /// suffix is removed from the description even when the subtitle wins, and RemoveHtml gets
        /// afterBrNewLine: true. Data is not checked for null here; a null Data throws inside the
        /// try and ends in the cached empty string.
        /// </summary>
        public string DescriptionNoHtmlNewLineCache
        {
            get
            {
                if (_descriptionNoHtmlNewLineCache != null)
                {
                    return _descriptionNoHtmlNewLineCache;
                }

                try
                {
                    var parentPodcastTitle = ParentPodcast?.Title ?? string.Empty;
                    var subtitle = Data.Subtitle?.Replace(_Separator + parentPodcastTitle, string.Empty);
                    var description = Data.Description?.Replace(_Separator + parentPodcastTitle, string.Empty);
                    var descriptionNew = (string.IsNullOrEmpty(subtitle) ||
                                          string.Equals(subtitle, Data.Title, StringComparison.OrdinalIgnoreCase) ||
                                          string.Equals(subtitle, parentPodcastTitle, StringComparison.OrdinalIgnoreCase)
                        ? description
                        : subtitle).RemoveHtml(afterBrNewLine: true);

                    // An exact match against either title yields an empty cached string.
                    if (descriptionNew == Data.Title || descriptionNew == parentPodcastTitle)
                    {
                        _descriptionNoHtmlNewLineCache = string.Empty;
                        return _descriptionNoHtmlNewLineCache;
                    }

                    _descriptionNoHtmlNewLineCache = descriptionNew;
                    return descriptionNew;
                }
                catch (Exception e)
                {
                    // Recorded under the cache field's name rather than the property's.
                    ErrorManagementService.RecordExceptionForAnalytic(e, nameof(PodcastEpisodeViewModel), nameof(_descriptionNoHtmlNewLineCache));
                }

                _descriptionNoHtmlNewLineCache = string.Empty;
                return string.Empty;
            }
        }

        private string? _descriptionNoHtmlCache;
        private string? _descriptionNoHtmlNewLineCache;

        public string TitleNoHtml
        {
            get
            {
                // HTML is removed once and the result is kept for later reads.
                if (_titleNoHtml == null)
                {
                    _titleNoHtml = StringHelpers.RemoveHtml(Data?.Title);
                }

                // Trailing dashes, then trailing whitespace, are trimmed on every read and stored
                // back. Example: "Episode 12 -" becomes "Episode 12 " after the dash trim, then
                // "Episode 12".
                _titleNoHtml = _titleNoHtml?.TrimEnd('-').TrimEnd();
                return _titleNoHtml;
            }
        }
        private string? _titleNoHtml;

        /// <summary>
        /// Reads both properties only to fill their caches; the constructors discard the
        /// concatenated return value.
        /// </summary>
        private string PrecomputeFieldWithoutHtml()
        {
            return TitleNoHtml + DescriptionNoHtml;
        }

        /// <summary>
        /// Cached result of GetDurationAsString; null until first read and reset when the episode
        /// is reloaded.
        /// </summary>
        private string? _durationAsString;

        public string DateToDisplay
        {
            get
            {
                try
                {
                    var finalDate = string.Empty;

                    // A date in year 1200 or earlier gives no date part, so at most the duration
                    // is shown.
                    if (Data.Date.Year > 1200)
                    {
                        // Compares the episode's calendar date with today's UTC date, then with
                        // the day before.
                        if (Data.Date.Date == DateTime.UtcNow.Date)
                        {
                            finalDate = Translations.Global_Today;
                            if (!DoNotDisplayTimeInDate)
                            {
                                finalDate += _Space + Data.Date.DateTime.ToShortTimeString();
                            }
                        }
                        else if (Data.Date.Date == DateTime.UtcNow.Date.AddDays(-1))
                        {
                            finalDate = Translations.Global_Yesterday;
                            if (!DoNotDisplayTimeInDate)
                            {
                                finalDate += _Space + Data.Date.DateTime.ToShortTimeString();
                            }
                        }
                        else
                        {
                            // Older dates use the current culture's month-and-day pattern,
                            // upper-cased, with the year added beyond 150 days. Example: 200 days
                            // ago gives month and day, a comma and the year, the separator, then
                            // the days-ago text formatted with 200.
                            finalDate = Data.Date.ToString("M").ToUpperInvariant();
                            if ((DateTime.UtcNow.Date - Data.Date.Date).TotalDays > 150)
                            {
                                finalDate += $", {Data.Date.Date.Year}";
                            }

                            if (!string.IsNullOrEmpty(finalDate))
                            {
                                finalDate += _Separator;
                            }

                            // The day count is truncated to an integer before formatting.
                            finalDate += string.Format(Translations.EpisodeGroups_XDaysAgo, ((int)(DateTime.UtcNow.Date - Data.Date.Date).TotalDays));
                        }
                    }

                    // The duration is appended unless turned off or absent, with a separator first
                    // when a date part exists.
                    if (DoNotDisplayDurationInDate || string.IsNullOrEmpty(Data.DisplayableDuration))
                    {
                        return finalDate;
                    }

                    if (!string.IsNullOrEmpty(finalDate))
                    {
                        finalDate += _Separator;
                    }

                    // Prefers the human-readable form; if the raw duration does not parse, it is
                    // shown as stored.
                    var duration = GetDurationAsString(Data.DisplayableDuration);
                    if (!string.IsNullOrEmpty(duration))
                    {
                        return finalDate + duration;
                    }

                    return finalDate + Data.DisplayableDuration;
                }
                catch (Exception e)
                {
                    // Any failure is recorded and the whole text falls back to empty.
                    ErrorManagementService.RecordExceptionForAnalytic(e, nameof(PodcastEpisodeViewModel), nameof(DateToDisplay));
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Re-checks for a running download and notifies the play-queue texts, WholeText and the
        /// explicit marker; the play and queue methods here call it after changing the audio
        /// service.
        /// </summary>
        internal void Refresh()
        {
            SetDownload();
            RaisePropertyChanged(IsInThePlayqueuePropertyName);
            RaisePropertyChanged(IsNotInThePlayqueuePropertyName);
            RaisePropertyChanged(ToggleInThePlayqueueLabelPropertyName);
            RaisePropertyChanged(IsInThePlayqueueSeparatorPropertyName);
            RaisePropertyChanged(IsInThePlayqueueTextPropertyName);
            RaisePropertyChanged(WholeTextPropertyName);
            RaisePropertyChanged(nameof(IsExplicitLetter));
        }

        public string IsExplicitLetter => Data?.IsExplicit == true ? "E " : string.Empty;

        public bool IsInThePlayqueue
        {
            get
            {
                try
                {
                    // True when the episode is the one playing or any queued item has an Id equal
                    // to its Guid.
                    return AudioService.CurrentlyPlaying?.Data?.Id == Data?.Guid || AudioService.PlayQueue?.Any(ep => ep.Data.Id == Data?.Guid) == true;
                }
                catch (Exception e)
                {
                    e.WriteLineIfDebuggerAttached();
                    return AudioService.CurrentlyPlaying?.Data?.Id == Data?.Guid || AudioService.PlayQueue?.ToList().Any(ep => ep.Data.Id == Data?.Guid) == true;
                }
            }
        }

        public bool IsNotInThePlayqueue => !IsInThePlayqueue;

        /// <summary>
        /// The add label follows the left swipe action setting: play after current when that action
        /// is AfterCurrent, plain add otherwise.
        /// </summary>
        public string ToggleInThePlayqueueLabel => IsInThePlayqueue
            ? Translations.EpisodesList_Episode_RemoveFromPlayqueue
            : (SettingsService.SelectedLeftSwipeAction == SwipeAction.AfterCurrent
                ? Translations.Episode_PlayAfterCurrent
                : Translations.EpisodesList_Episode_AddToPlayqueue);

        /// <summary>
        /// Parsed once from DisplayableDuration and cached; an empty string is cached too, so an
        /// unparsable duration is not parsed again.
        /// </summary>
        public string DurationAsString => _durationAsString ?? (_durationAsString = GetDurationAsString(Data.DisplayableDuration));

        /// <summary>
        /// Parses with the invariant culture, so "01:05:30" reads as 1 h 5 min 30 s, then
        /// upper-cases the helper's readable form; unparsable input or a formatting failure gives
        /// an empty string.
        /// </summary>
        private static string GetDurationAsString(string input)
        {
            try
            {
                return TimeSpan.TryParse(input, CultureInfo.InvariantCulture, out var ts)
                    ? ts.ToHumanReadableTimeSpanString().ToUpperInvariant()
                    : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the duration in whole seconds, so "01:05:30" gives 3930; unparsable input gives
        /// 0 and an exception gives -1.
        /// </summary>
        public int GetDurationAsLong()
        {
            var input = Data.DisplayableDuration;
            try
            {
                return TimeSpan.TryParse(input, CultureInfo.InvariantCulture, out var ts) ? (int)ts.TotalSeconds : 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }


        /// <summary>
        /// IsDownloaded stays true when the service reports the deletion failed.
        /// </summary>
        internal async Task DeleteDownloadAsync()
        {
            ServiceLocatorPodcast.AnalyticsService.TrackAction("episodeAction", "deleteDownload");
            var result = await EpisodeDownloadService.Instance.TryDeleteDownloadAsync(Data.Guid);
            IsDownloaded = !result;
        }

        /// <summary>
        /// Marks the episode not downloaded at once, without waiting for the service; noMessage is
        /// passed through to the service.
        /// </summary>
        internal void CancelDownload(bool noMessage = false)
        {
            ServiceLocatorPodcast.AnalyticsService.TrackAction("episodeAction", "CancelDownload");
            EpisodeDownloadService.Instance.CancelDownload(Data.Guid, noMessage: noMessage);
            IsDownloaded = false;
        }

        /// <summary>
        /// A batch call only flips the in-memory flag: no analytics, no stored change and no played
        /// event. Otherwise the flag changes after the query completes and the event is raised
        /// last.
        /// </summary>
        internal async Task SetAsNotListenedAsync(bool partOfABatch = false)
        {
            if (!partOfABatch)
            {
                ServiceLocatorPodcast.AnalyticsService.TrackAction("episodeAction", "setAsNotListened");
                var query = new SetEpisodeAsNotListenedQuery(Data.Guid);
                await query.ExecuteAsync();
            }
            IsListened = false;

            if (!partOfABatch)
            {
                Mediator.RaiseEpisodePlayed();
            }

        }

        /// <summary>
        /// Outside a batch, stores the listen with its origin and runs the home-info query before
        /// the flag changes and the event is raised.
        /// </summary>
        internal async Task SetAsListenedAsync(ListenedOrigin origin, bool partOfABatch = false)
        {
            if (!partOfABatch)
            {
                ServiceLocatorPodcast.AnalyticsService.TrackAction("episodeAction", "setAsListened");
                var query = new SetEpisodeAsListenedQuery(new SeenEpisode(Data.Guid, Data.PodcastId, origin));
                await query.ExecuteAsync();
                var queryInfo = new CreateInfoOnHomeQuery();
                await queryInfo.ExecuteAsync();
            }
            IsListened = true;

            if (!partOfABatch)
            {
                Mediator.RaiseEpisodePlayed();
            }
        }

        public async Task PlayAsync(bool force = false)
        {
            var audioService = ServiceLocatorPodcast.AudioService;
            var messageService = ServiceLocatorPodcast.MessageService;
            var podcast = ParentPodcast;
            // Runs first so the play-queue item below is built from the reloaded episode.
            await FetchDescriptionIfNeededAsync();
            // Podcast resolution: the parent if known, else the local store by PodcastId, else a
            // placeholder whose FeedUrl is the PodcastId; the result is not stored in
            // ParentPodcast.
            if (podcast == null)
            {
                try
                {
                    var query = new GetPodcastLocalQuery(Data.PodcastId);
                    podcast = await query.ExecuteAsync();
                }
                catch
                {
                    podcast = new Podcast { FeedUrl = Data.PodcastId };
                }
            }
            if (podcast == null)
            {
                podcast = new Podcast { FeedUrl = Data.PodcastId };
            }

            ServiceLocatorPodcast.AnalyticsService.SetCurrentPodcastFeedUrl(podcast?.FeedUrl);
            // With something already playing and force false, the user chooses; dismissing the
            // sheet or choosing to do nothing changes nothing.
            if (audioService.CurrentlyPlaying != null && !force)
            {
                var currentAction = await messageService.DisplayActionSheet(Translations.Episode_AlreadyAPlayingEpisode,
                    Translations.Global_DoNothing, null,
                    Translations.Episode_Play, Translations.Episode_PlayAfterCurrent, Translations.Episode_AddToQueue);

                // Playing now also starts a download when DownloadEpisodeAddedToPlayQueue is on;
                // that download is not awaited.
                if (currentAction == Translations.Episode_Play)
                {
                    if (SettingsService.DownloadEpisodeAddedToPlayQueue)
                    {
                        DownloadAsync("set to be played");
                    }

                    _ = messageService.DisplayToastAsync(Translations.CurrentlyPlaying_PlayLaunched);
                    ServiceLocatorPodcast.AnalyticsService.TrackAction("episodeAction", "play");
                    await audioService.PlayAsync(new PlayQueueItem(podcast, Data, IsDownloaded));
                    Refresh();
                }
                else if (currentAction == Translations.Episode_AddToQueue)
                {
                    ServiceLocatorPodcast.AnalyticsService.TrackAction("episodeAction", "addToQueue");
                    // Not awaited, so PlayAsync can finish before the item is queued.
                    AddToQueueAsync();
                }
                else if (currentAction == Translations.Episode_PlayAfterCurrent)
                {
                    PlayAfterCurrentAsync();
                }
            }
            else
            {
                _ = messageService.DisplayToastAsync(Translations.CurrentlyPlaying_PlayLaunched);
                ServiceLocatorPodcast.AnalyticsService.TrackAction("episodeAction", "play");
                if (SettingsService.DownloadEpisodeAddedToPlayQueue)
                {
                    DownloadAsync("set to be played");
                }

                await audioService.PlayAsync(new PlayQueueItem(podcast, Data, IsDownloaded));
                Refresh();
            }
        }


        internal async Task DownloadAsync(string reason, bool evenMobile = false)
        {
            // Decided before StartDownloadAsync; only a download not yet in the service's list is
            // tracked in analytics and, when the setting is on, added to the queue.
            var alreadyDownloading = EpisodeDownloadService.Instance.Downloads.Count > 0 && EpisodeDownloadService.Instance.Downloads.Any(dl => dl.TargetEpisode.Guid == Data.Guid);
            if (!alreadyDownloading)
            {
                ServiceLocatorPodcast.AnalyticsService.TrackAction("episodeAction", "download (reason : " + reason + ")");
            }

            CurrentDownload = await EpisodeDownloadService.Instance.StartDownloadAsync(Data, evenMobile);
            if (!alreadyDownloading && SettingsService.AddToPlayQueueDownloadedEpisodes)
            {
                // fromDownload true stops AddToQueueAsync from starting another download; the call
                // is not awaited.
                AddToQueueAsync(true);
            }
            try
            {
                // On success the episode is marked downloaded, which raises the dependent text
                // properties, and the current download is cleared.
                await CurrentDownload.WaitEndOfDownloadAsync();
                IsDownloaded = true;
                CurrentDownload = null;
            }
            catch (InvalidOperationException)
            {
                // Ends tracking silently, with no message and no record.
                CurrentDownload = null;
            }
            catch (DownloadException downloadException)
            {
                CurrentDownload = null;
                // Three reasons get a toast, too many redirects and cancellation stay silent, and
                // every other reason, including unlisted values, is recorded for analytics.
                switch (downloadException.Reason)
                {
                    case DownloadErrorReason.CannotResume:
                        _ = ServiceLocator.TryResolve<IMessageService>().DisplayToastAsync(Translations.EpisodeDownload_Error_CannotResume);
                        break;
                    case DownloadErrorReason.InsufficientSpace:
                        _ = ServiceLocator.TryResolve<IMessageService>().DisplayToastAsync(Translations.EpisodeDownload_Error_InsufficientSpace);
                        break;
                    case DownloadErrorReason.UnauthorizedAccess:
                        _ = ServiceLocator.TryResolve<IMessageService>().DisplayToastAsync(Translations.EpisodeDownload_Error_UnauthorizedAccess);
                        break;
                    case DownloadErrorReason.TooManyRedirects:
                    case DownloadErrorReason.Canceled:
                        break;
                    case DownloadErrorReason.Unknown:
                    case DownloadErrorReason.FileError:
                    case DownloadErrorReason.UnhandledHttpCode:
                    case DownloadErrorReason.Forbidden:
                    case DownloadErrorReason.HttpDataError:
                    case DownloadErrorReason.DeviceNotFound:
                    case DownloadErrorReason.FileAlreadyExists:
                    case DownloadErrorReason.InternalManagementIssue:
                    default:
                        ErrorManagementService.RecordExceptionForAnalytic(downloadException, nameof(PodcastEpisodeViewModel), nameof(DownloadAsync));
                        break;
                }
            }
            catch (Exception ex)
            {
                CurrentDownload = null;
                ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PodcastEpisodeViewModel), nameof(DownloadAsync));
            }
        }

        /// <summary>
        /// Plays the item directly when the audio service has no queue yet; that call is not
        /// awaited and uses ParentPodcast as it stands, before any fetch.
        /// </summary>
        public async Task AddToQueueAsync(bool fromDownload = false)
        {
            var audioService = ServiceLocatorPodcast.AudioService;
            var playqueueItem = new PlayQueueItem(ParentPodcast, Data, IsDownloaded);
            if (audioService.PlayQueue == null)
            {
                audioService.PlayAsync(playqueueItem);
                return;
            }

            bool exist;
            try
            {
                // If reading the queue throws, waits 100 ms and tries once more; a second failure
                // propagates to the caller.
                exist = audioService.PlayQueue.Any(i => i.Data.Id == Data.Guid);
            }
            catch (Exception e)
            {
                e.WriteLineIfDebuggerAttached();
                await Task.Delay(100);
                exist = audioService.PlayQueue.Any(i => i.Data.Id == Data.Guid);
            }
            var currentlyPlaying = audioService.CurrentlyPlaying?.Data?.Id == Data.Guid;
            // Already queued or playing: the add call and toast still run, but the download and
            // Refresh are skipped.
            var returnAfter = exist || currentlyPlaying;

            await FetchDescriptionIfNeededAsync();
            await FetchParentPodcastIfNeededAsync();

            // Nothing is added when no parent podcast can be found.
            if (ParentPodcast == null)
            {
                return;
            }

            await audioService.AddToQueueAsync(new PlayQueueItem(ParentPodcast, Data, IsDownloaded), true);
            _ = ServiceLocatorPodcast.MessageService.DisplayToastAsync(Translations.CurrentlyPlaying_AddedToPlayqueue);
            if (returnAfter)
            {
                return;
            }
            // A download starts only for a fresh addition that did not come from DownloadAsync and
            // is not made while the Refresh below runs.
            if (!fromDownload && !_avoidRefreshLoop && SettingsService.DownloadEpisodeAddedToPlayQueue)
            {
                DownloadAsync("added to queue");
            }

            // The flag is true only during the synchronous Refresh call, which can reach
            // DownloadAsync through SetDownload.
            _avoidRefreshLoop = true;
            Refresh();
            _avoidRefreshLoop = false;
        }

        internal async Task RemoveFromPlayQueueAsync()
        {
            var audioService = ServiceLocatorPodcast.AudioService;
            // Looks first at the playing item, then at the first queued item with the same Id; if
            // neither matches, nothing is removed but Refresh still runs.
            var playQueueItem = audioService?.CurrentlyPlaying?.Data?.Id == Data.Guid
                ? audioService.CurrentlyPlaying.Data
                : audioService.PlayQueue.FirstOrDefault(i => i.Data.Id == Data.Guid)?.Data;

            if (playQueueItem != null)
            {
                await audioService.RemoveAsync(playQueueItem);
                _ = ServiceLocatorPodcast.MessageService.DisplayToastAsync(Translations.CurrentlyPlaying_RemovedFromPlayqueue);
            }

            Refresh();
        }

        public async Task PlayAfterCurrentAsync()
        {
            // The download starts before the fetches and is not awaited.
            if (SettingsService.DownloadEpisodeAddedToPlayQueue)
            {
                DownloadAsync("play after current");
            }

            await FetchDescriptionIfNeededAsync();
            await FetchParentPodcastIfNeededAsync();
            var audioService = ServiceLocatorPodcast.AudioService;
            ServiceLocatorPodcast.AnalyticsService.TrackAction("episodeAction", "playAfterCurrent");

            // ParentPodcast is passed as it stands, even if the fetch left it null.
            await audioService.PlayAfterCurrentAsync(new PlayQueueItem(ParentPodcast, Data, IsDownloaded));

            Refresh();
        }

        private bool _avoidRefreshLoop;

        /// <summary>
        /// Runs only when the description is null or empty; reloads the episode from local storage
        /// and keeps the current one if none is found.
        /// </summary>
        internal async Task FetchDescriptionIfNeededAsync()
        {
            if (!string.IsNullOrEmpty(Data?.Description))
            {
                return;
            }

            try
            {
                var query = new GetPodcastEpisodeLocalQuery(Data.Guid);
                Data = await query.ExecuteAsync() ?? Data;
                // Clears every cache derived from the description or duration so the next reads
                // use the reloaded data; the title cache is kept.
                _descriptionNoHtmlCache = _descriptionNoHtmlNewLineCache = _durationAsString = null;
                _isHtmlDescription = null;
                RaisePropertyChanged(nameof(DescriptionNoHtml));
                RaisePropertyChanged(nameof(DurationAsString));
            }
            catch (Exception e)
            {
                // Errors are only written for debugging; Data and the caches stay as they were.
                e.WriteLineIfDebuggerAttached();

            }
        }

        /// <summary>
        /// Does nothing when ParentPodcast is already set; otherwise loads it by PodcastId,
        /// possibly storing null, and swallows any failure.
        /// </summary>
        private async Task FetchParentPodcastIfNeededAsync()
        {
            if (ParentPodcast != null)
            {
                return;
            }

            try
            {
                var query = new GetPodcastLocalQuery(Data.PodcastId);
                ParentPodcast = await query.ExecuteAsync();
            }
            catch (Exception e)
            {
                e.WriteLineIfDebuggerAttached();
            }
        }
    }
}
