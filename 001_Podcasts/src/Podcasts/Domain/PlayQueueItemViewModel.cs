/*
 * Wraps one PlayQueueItem and turns it into display strings and download state for binding: the
 * cleaned title, a relative date, the duration, a combined subtitle and an HTML-free description.
 * Setting Data in the constructor starts a background task that computes the date text and the
 * cleaned title. Duration and description text are computed on thread-pool tasks when first read.
 * Their results are posted back through MainThread, so change notifications are raised on the UI
 * thread. Until a computation finishes, the getters return null or empty strings. Download, delete
 * and cancel go through the EpisodeDownloadService singleton and keep IsDownloaded and the item's
 * own IsDownloaded flag in step.
 */
namespace Podcasts.Domain;

using System.ComponentModel;
using i18n;
using Microsoft.Maui.ApplicationModel;
using Podcasts.Helpers;
using Podcasts.Models;
using Podcasts.MVVM;
using Podcasts.Services;

public class PlayQueueItemViewModel : BindableBase
{
    public PlayQueueItemViewModel(PlayQueueItem data)
    {
        // Finds a running download whose episode Guid matches the item Id. This runs before Data
        // is set, so ShouldDisplayDownloadProgress can already be true.
        CurrentDownload = EpisodeDownloadService.Instance.Downloads.FirstOrDefault(dl => dl.TargetEpisode.Guid == data.Id);
        _isDownloaded = data.IsDownloaded;
        Data = data;
        if (CurrentDownload != null)
        {
            // Not awaited. DownloadAsync waits for the existing download to end and then marks the
            // item downloaded, without an analytics action because logAction is false.
            DownloadAsync("getting display for playqueue", false);
        }
    }

    private const string _SeparatorMinusText = " - ";
    private string _currentlyDisplayedDurationAsString;
    public string DurationAsString
    {
        set
        {
            // Dependents are raised only on a real change, since SubtitleLabel and
            // IsDownloadedSeparator both read this value.
            if (SetProperty(ref _currentlyDisplayedDurationAsString, value, nameof(DurationAsString)))
            {
                RaiseSubtitleLabelChanged();
                RaisePropertyChanged(nameof(IsDownloadedSeparator));
            }
        }

        // Reading this starts a recompute whenever Data.Duration differs from the last applied
        // duration, then returns the cached text, which is null until the first computation is
        // applied.
        get
        {
            var duration = Data?.Duration ?? 0;
            if (duration != _lastSeenDuration)
            {
                ComputeDurationAsStringAsync(duration);
            }
            return _currentlyDisplayedDurationAsString;
        }
    }

    private Task _durationComputationTask = null;
    private readonly Lock _durationLock = new ();
    /// <summary>
    /// Starting at -1 makes the first read differ from any real duration, including the 0 used when
    /// Data is null.
    /// </summary>
    private int _lastSeenDuration = -1;

    private void ComputeDurationAsStringAsync(int duration)
    {
        // The lock guards the task field. A request made while a computation runs is dropped, and
        // a later read retries if the duration still differs.
        using var sync1 = _durationLock.EnterScope();
        if (_durationComputationTask != null && !_durationComputationTask.IsCompleted)
        {
            return;
        }
        _durationComputationTask = Task.Run(
            (() =>
            {
                var result = GetDurationAsString(duration);
                using var sync = _durationLock.EnterScope();
                // The new text is posted only when the duration changed or the text differs. Its
                // setter then raises the subtitle and separator notifications on the UI thread.
                if (_lastSeenDuration != duration || _currentlyDisplayedDurationAsString != result)
                {
                    _lastSeenDuration = duration;
                    MainThread.BeginInvokeOnMainThread(() => DurationAsString = result);
                }
            })
        );
    }

    private static string GetDurationAsString(int input)
    {
        try
        {
            // Zero or negative seconds give an empty string, and any formatting exception also
            // gives empty. This keeps the separators built on this value hidden.
            return input > 0 ? TimeSpan.FromSeconds(input).ToHumanReadableTimeSpanString(false).ToUpperInvariant() : string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private bool IsDownloadedAndHaveDuration => IsDownloaded && !string.IsNullOrEmpty(DurationAsString);

    /// <summary>
    /// The separator between the duration and the downloaded label appears only when both exist.
    /// </summary>
    public string IsDownloadedSeparator => !IsDownloadedAndHaveDuration ? string.Empty : _SeparatorMinusText;

    public string IsDownloadedText => !IsDownloaded ? string.Empty : Translations.Episode_Downloadedd;

    /// <summary>
    /// The conditional operator binds looser than ||, so the whole condition picks the result. The
    /// separator after the date is empty when there is no date, or when the item is neither
    /// downloaded nor has a duration.
    /// </summary>
    public string ShouldDurationOrDownloadedSeparatorDisplayed =>
        string.IsNullOrEmpty(DateToDisplay)
        || (!IsDownloaded
            && string.IsNullOrEmpty(DurationAsString))
            ? string.Empty
            : _SeparatorMinusText;

    private bool? _isHtmlDescription = null;
    public bool IsHtmlDescription
    {
        get
        {
            var description = Data?.Description;
            if (description == null)
            {
                return false;
            }
            // Computed once from the first non-null description and reused afterwards.
            _isHtmlDescription ??= StringHelpers.IsHtmlDescription(description);
            return _isHtmlDescription.Value;
        }
    }

    private string _descriptionNoHtmlNewLineCache = null;
    public string DescriptionNoHtmlNewLineCache
    {
        get
        {
            if (_descriptionNoHtmlNewLineCache != null)
            {
                return _descriptionNoHtmlNewLineCache;
            }
            // Each read while the cache is still null starts a background computation and returns
            // empty for now. The text arrives later through a change notification.
            ComputeDescriptionNoHtmlNewLineCache();
            return string.Empty;
        }
    }

    private void RaiseSubtitleLabelChanged() => RaisePropertyChanged(nameof(SubtitleLabel));

    public string SubtitleLabel
    {
        // Empty parts drop out, and so do their separators. Example: a downloaded item with a date
        // and a duration yields date, " - ", duration, " - ", downloaded label.
        get => $"{DateToDisplay}{ShouldDurationOrDownloadedSeparatorDisplayed}{DurationAsString}{IsDownloadedSeparator}{IsDownloadedText}";
    }

    private void ComputeDescriptionNoHtmlNewLineCache()
    {
        Task.Run(
            (() =>
            {
                var toReturn = string.Empty;
                try
                {
                    // Removes the " - " plus podcast title suffix from both subtitle and
                    // description before choosing which one to show.
                    var subtitle = Data.Subtitle?.Replace(_SeparatorMinusText + Data.PodcastTitle, string.Empty);
                    var description = Data.Description?.Replace(_SeparatorMinusText + Data.PodcastTitle, string.Empty);
                    // first is subtitle is not item title nor podcast title, else description
                    var valueToDisplay = string.IsNullOrEmpty(subtitle)
                                         || string.Equals(subtitle, Data.Title, StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(subtitle, Data.PodcastTitle, StringComparison.OrdinalIgnoreCase) ?
                        description :
                        subtitle;

                    toReturn = StringHelpers.RemoveHtml(valueToDisplay, true);

                    // Text equal to the episode or podcast title is dropped, since that title is
                    // shown elsewhere.
                    if (toReturn == Data.Title || toReturn == Data.PodcastTitle)
                    {
                        toReturn = string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    ErrorManagementService.RecordExceptionForAnalytic(ex, "PodcastEpisodeViewModel", nameof(_descriptionNoHtmlNewLineCache));

                    _descriptionNoHtmlNewLineCache = string.Empty;
                }
                // Runs after the catch as well, so the cache becomes non-null even after a failure
                // and later reads stop recomputing.
                _descriptionNoHtmlNewLineCache = toReturn;
                MainThread.BeginInvokeOnMainThread(() => RaisePropertyChanged(nameof(DescriptionNoHtmlNewLineCache)));
            })
        );
    }

    private string _titleNoHtmlCache = null;
    public string TitleNoHtml => _titleNoHtmlCache;

    #region Download
    private Services.Download _currentDownload = null;
    public Services.Download CurrentDownload
    {
        get => _currentDownload;
        set
        {
            // ShouldDisplayDownloadProgress depends on CurrentDownload, so it is raised as well.
            SetProperty(ref _currentDownload, value);
            RaisePropertyChanged(nameof(ShouldDisplayDownloadProgress));
        }
    }

    private bool _canGoUp;

    public bool CanGoUp
    {
        get => _canGoUp;
        set => SetProperty(ref _canGoUp, value);
    }

    private bool _canGoDown;
    public bool CanGoDown
    {
        get => _canGoDown;
        set => SetProperty(ref _canGoDown, value);
    }

    private bool _isDownloaded;
    public bool IsDownloaded
    {
        get => _isDownloaded;
        set
        {
            SetProperty(ref _isDownloaded, value);
            RaisePropertyChanged(nameof(ShouldDisplayDownloadProgress));
            RaisePropertyChanged(nameof(IsDownloadedText));
            RaisePropertyChanged(nameof(IsDownloadedSeparator));
            // Raising DurationAsString makes bindings read it again, which can start a duration
            // recompute.
            RaisePropertyChanged(nameof(DurationAsString));
            RaiseSubtitleLabelChanged();
            // Mirrors the flag into the model item so it stays with the queue entry.
            if (Data is { } notNullData)
            {
                notNullData.IsDownloaded = value;
            }
        }
    }

    /// <summary>
    /// The progress bar hides once the item is downloaded or progress reaches 100.
    /// </summary>
    public bool ShouldDisplayDownloadProgress => CurrentDownload != null && !IsDownloaded && CurrentDownload.Progress < 100;

    private string _dateToDisplay;
    private PlayQueueItem _data;
    public PlayQueueItem Data
    {
        get => _data;
        private set
        {
            if (SetProperty(ref _data, value))
            {
                // The raw title is available at once, so TitleNoHtml is not null while the cleaned
                // version is computed in the background.
                _titleNoHtmlCache = Data?.Title;
                PrecomputeElementsInTask();
            }
        }
    }

    /// <summary>
    /// The date and the title are computed one after the other in a single thread-pool task. The
    /// setter discards the returned task.
    /// </summary>
    private Task PrecomputeElementsInTask()
    {
        return Task.Run(
            (() =>
            {
                ComputeDateToDisplay();
                ComputeTitleNoHtml();
            })
        );
    }

    private void ComputeTitleNoHtml()
    {
        // Trailing whitespace and dashes are trimmed. For example, a title ending in "Part 2 - "
        // becomes "Part 2".
        _titleNoHtmlCache = Data?.Title?.RemoveHtml(false)
                                                      .TrimEnd()
                                                      .TrimEnd('-')
                                                      .TrimEnd();

        MainThread.BeginInvokeOnMainThread(
            () => RaisePropertyChanged(
                nameof(TitleNoHtml)));
    }

    public string IsExplicitLetter => Data?.IsExplicit == true ? "E " : string.Empty;

    public string DateToDisplay
    {
        get => _dateToDisplay;
        set
        {
            if (SetProperty(ref _dateToDisplay, value))
            {
                RaiseSubtitleLabelChanged();
            }
        }
    }

    /// <summary>
    /// Compute a string from  published date, replacing it by thing like "hier", "il y a 4 jours".
    ///  if year is after 1200. Else leave the date to display empty.
    /// </summary>
    private void ComputeDateToDisplay()
    {
        var toReturn = string.Empty;
        try
        {
            // A year of 1200 or earlier is treated as no date, and DateToDisplay stays empty.
            if (Data.Date.Year > 1200)
            {
                // Compares the item's calendar date in its own offset with today's UTC date.
                if (Data.Date.Date == DateTime.UtcNow.Date) // today
                {
                    toReturn = Translations.Global_Today;
                    toReturn += " " + Data.Date.DateTime.ToShortTimeString();
                }
                else if (Data.Date.Date == DateTime.UtcNow.Date.AddDays(-1))
                {
                    toReturn = Translations.Global_Yesterday;
                    toReturn += " " + Data.Date.DateTime.ToShortTimeString();
                }
                else
                {
                    // The "M" pattern gives the month and day in the current culture, uppercased.
                    toReturn = Data.Date.ToString("M").ToUpperInvariant();
                    // The year is added only for items more than 150 days old.
                    if ((DateTime.UtcNow.Date - Data.Date.Date).TotalDays > 150)
                    {
                        toReturn += $", {Data.Date.Date.Year}";
                    }

                    if (string.IsNullOrEmpty(toReturn) == false)
                    {
                        toReturn += _SeparatorMinusText;
                    }
                    // The day count is truncated to a whole number, so 3.9 days shows as 3.
                    toReturn += string.Format(Translations.EpisodeGroups_XDaysAgo, (int)(DateTime.UtcNow.Date - Data.Date.Date).TotalDays);
                }
            }
        }
        catch (Exception ex)
        {
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PlayQueueItemViewModel), nameof(DateToDisplay));
        }
        // Posted even after an exception, so a failed computation sets an empty date.
        MainThread.BeginInvokeOnMainThread(
            () => DateToDisplay = toReturn);
    }

    public bool IsDownloading => CurrentDownload != null;

    internal async Task DownloadAsync(string reason, bool logAction = true, bool evenMobile = false)
    {
        try
        {
            if (logAction)
            {
                ServiceLocatorPodcast.AnalyticsService.TrackAction(nameof(PlayQueueItemViewModel), $"download (reason : {reason})");
            }
            CurrentDownload = await EpisodeDownloadService.Instance.StartDownloadAsync(Data.ToFakePodcastEpisode(), evenMobile);
            // If the service returns no download, the wait is skipped.
            var waitTask = CurrentDownload?.WaitEndOfDownloadAsync();
            if (waitTask != null)
            {
                await waitTask;
            }
            Data.IsDownloaded = true;
            IsDownloaded = true;
        }
        catch (InvalidOperationException)
        {
        }
        catch (Models.DownloadException dex)
        {
            // The download is cleared. Canceled, too-many-redirects and unauthorized-access
            // failures are not reported to analytics.
            CurrentDownload = null;
            if (dex.Reason != Services.DownloadErrorReason.Canceled
                && dex.Reason != Services.DownloadErrorReason.TooManyRedirects
                && dex.Reason != Services.DownloadErrorReason.UnauthorizedAccess)
            {
                ErrorManagementService.RecordExceptionForAnalytic(dex, nameof(PlayQueueItemViewModel), nameof(DownloadAsync));
            }
        }
        catch (Exception ex)
        {
            CurrentDownload = null;
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PlayQueueItemViewModel), nameof(DownloadAsync));
        }
    }

    internal async Task DeleteDownloadAsync()
    {
        try
        {
            ServiceLocatorPodcast.AnalyticsService.TrackAction(nameof(PlayQueueItemViewModel), "deleteDownload");
            var deletingResult = await EpisodeDownloadService.Instance.TryDeleteDownloadAsync(Data.Id);
            // A successful delete sets IsDownloaded to false. A failed delete leaves it true.
            IsDownloaded = !deletingResult;
        }
        catch (Exception ex)
        {
            CurrentDownload = null;
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PlayQueueItemViewModel), nameof(DeleteDownloadAsync));
        }
    }

    internal void CancelDownload(bool noMessage = false)
    {
        ServiceLocatorPodcast.AnalyticsService.TrackAction(nameof(PlayQueueItemViewModel), "CancelDownload");
        // The download is cancelled by item Id, and noMessage is passed through to the service.
        EpisodeDownloadService.Instance.CancelDownload(Data.Id, noMessage);
        IsDownloaded = false;
    }
    #endregion Download
}
