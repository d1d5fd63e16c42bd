/*
 * Code-behind for the podcast details page. Each constructor chooses how the view model loads the
 * podcast: an iTunes lookup when the feed URL contains "apple.com", otherwise a plain init from a
 * Podcast or a podcast id. After that, XAML events (pull to refresh, sort, swipes, taps, action
 * sheets) are passed to the view model, mostly as fire-and-forget tasks. The page watches
 * HaveNotListenedEpisode so it can pop back once nothing is left to listen to. It releases its
 * subscription, the view model and the ad control only when it has actually left the navigation
 * stack.
 */
namespace Podcasts.Pages;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Podcasts.AsyncHelpers;
using Podcasts.Controls;
using Podcasts.DataAccess;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using Podcasts.Domain.Enums;
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.Models;
using Podcasts.Services;
using Uri = System.Uri;

/// <summary>
/// The page displaying the details of a podcast
/// </summary>
public partial class PodcastDetailsPage : ContentPage
{
	/// <summary>
	/// Menu label that is not translated. It is offered only when debug is enabled, is matched
	/// literally against the chosen option, and its upper-case form is the title of the debug
	/// message.
	/// </summary>
	private const string DebugInfosMenuItem = "Debug infos";

	/// <summary>
	/// Stays false until the first HaveNotListenedEpisode notification has been handled, so the
	/// value set during the initial load never pops the page.
	/// </summary>
	private bool _firstHaveNotListenedEpisodeSet;
	/// <summary>
	/// Guards the page-view tracking and EnterPage so they run once, even though OnAppearing fires
	/// again each time the page becomes visible.
	/// </summary>
	private bool _firstAppearanceDone;
	/// <summary>
	/// Counts pull-to-refresh gestures so that every second pull refreshes through Apple iTunes; it
	/// is reset to 0 after that pull.
	/// </summary>
	private int _askedRefreshCount;
	private View? _imageInHeader;
	private readonly AsyncLock _toggleFullScreenAsyncLock = new AsyncLock();
	private readonly ToolbarItem[] _toolbarItems;

	/// <summary> The view model </summary>
	public PodcastDetailsViewModel ViewModel { get; set; }

	/// <summary>
	/// The constructor
	/// </summary>
	public PodcastDetailsPage()
	{
		// The view model is created and set as BindingContext before InitializeComponent, so the
		// XAML bindings resolve against it as they are built.
		BindingContext = ViewModel = new PodcastDetailsViewModel();
		InitializeComponent();

		// Taken after InitializeComponent, because the toolbar items declared in XAML only exist
		// once it has run.
		this._toolbarItems = ToolbarItems.ToArray();

		NavigationPage.SetHasNavigationBar(this, true);
		// Unsubscribed in OnDisappearing once the page is no longer in the navigation stack.
		this.ViewModel.PropertyChanged += this.OnViewModelPropertyChanged;
	}

	/// <summary>
	/// The constructor
	/// </summary>
	public PodcastDetailsPage(Podcast podcast, string itunesId)
		: this()
	{
		// The load task is not awaited, since a constructor cannot await; loading carries on after
		// the page is built.
		this.ViewModel.InitFromItunesIdAsync(podcast, itunesId);
	}

	/// <summary>
	/// The constructor
	/// </summary>
	public PodcastDetailsPage(Podcast podcast)
		: this()
	{
		// The null-conditional chain yields an int?, and comparing null with >= 0 is false. A null
		// podcast or FeedUrl therefore goes to Init. A feed URL such as one on podcasts.apple.com
		// gives an index of 0 or more, and that URL is passed as the iTunes id.
		if (podcast?.FeedUrl?.IndexOf("apple.com", StringComparison.OrdinalIgnoreCase) >= 0)
		{
			this.ViewModel.InitFromItunesIdAsync(podcast, podcast?.FeedUrl);
		}
		else
		{
			this.Init(podcast);
		}
	}

	/// <summary>
	/// The constructor
	/// </summary>
	public PodcastDetailsPage(string podcastId, bool? isInLibraryAndSomethingToListen = null)
		: this()
	{
		// The optional library/listen hint is passed on unchanged to the view model's init.
		this.Init(podcastId, isInLibraryAndSomethingToListen);
	}

	private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		// Only this property is watched; the navigation check is posted to the main thread because
		// it may push or pop pages.
		if (e.PropertyName == nameof(this.ViewModel.HaveNotListenedEpisode))
		{
			MainThread.BeginInvokeOnMainThread(() => this.NavigateToPreviousPageIfNothingMoreToListen());
		}
	}

	private async Task NavigateToPreviousPageIfNothingMoreToListen()
	{
		// Pops only when all of these hold: this is not the first notification, no unlistened
		// episode remains, the user setting asks for it, and the full-screen image is not showing.
		if (this._firstHaveNotListenedEpisodeSet
			&& !this.ViewModel.HaveNotListenedEpisode
			&& SettingsService.BackToPodcastListWhenNoMoreEpisodeToListen
			&& !this.IsFullScreenImageDisplayed())
		{
			ServiceLocatorPodcast.AnalyticsService.TrackAction("podcastAction", "BackToPodcastListWhenNoMoreEpisodeToListen");
			try
			{
				// Pops only when a page lies beneath this one, so a details page at the root of
				// the stack stays put.
				if (this.Navigation.NavigationStack.Count > 1)
				{
					await this.Navigation.PopAsync();
				}
			}
			catch (Exception ex)
			{
				if (Debugger.IsAttached)
				{
					Debugger.Break();
				}

				// The failure is recorded under OnViewModelPropertyChanged, the handler that
				// scheduled this check.
				ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PodcastDetailsPage), nameof(this.OnViewModelPropertyChanged));
			}
		}

		// Set on every run, even when no pop happened, so only the very first notification is
		// ignored.
		this._firstHaveNotListenedEpisodeSet = true;
	}

	/// <inheritdoc />
	protected override void OnAppearing()
	{
		base.OnAppearing();

		if (!this._firstAppearanceDone)
		{
			this._firstAppearanceDone = true;

			this.ViewModel.AnalyticService.TrackPageView(nameof(PodcastDetailsPage));
			this.ViewModel.EnterPage();
		}
	}

	/// <inheritdoc />
	protected override void OnDisappearing()
	{
		base.OnDisappearing();

		// OnDisappearing also fires when another page is pushed on top; cleanup runs only when
		// this page is absent from the navigation stack, meaning it was really removed.
		if (this.Navigation.NavigationStack.All(p => p != this))
		{
			this.ViewModel.PropertyChanged -= this.OnViewModelPropertyChanged;
			this.ViewModel.ExitPage();
			this.AdControl.DisconnectHandler();
		}
	}

	private void Init(Podcast podcast)
	{
		// Fire-and-forget: the returned task is not observed here.
		this.ViewModel.InitAsync(podcast, false, false);
	}
	private void Init(string podcastId, bool? isInLibraryAndSomethingToListen = null)
	{
		this.ViewModel.InitAsync(podcastId, false, false, isInLibraryAndSomethingToListen);
	}

	private void Handle_Refreshing(object sender, EventArgs e)
	{
		// The spinner is cleared at once; the refresh below runs in the background and is not
		// awaited.
		this.RefreshView.IsRefreshing = false;

		ServiceLocatorPodcast.AnalyticsService.TrackAction(nameof(PodcastDetailsPage), "pull to refresh");

		// The post-increment compares the old count. First pull: 0 >= 1 is false and the count
		// becomes 1. Second pull: 1 >= 1 is true, the refresh uses iTunes and the count is reset
		// to 0 below.
		var refreshUsingAppleItunes = this._askedRefreshCount++ >= 1;
		this.ViewModel.RefreshAsync(true, refreshUsingAppleItunes);

		if (refreshUsingAppleItunes)
		{
			this._askedRefreshCount = 0;
		}
	}

	private void Handle_MoreDetailsClicked(object sender, EventArgs e)
	{
		// Does nothing unless both a plain-text description and a title are available.
		if (this.ViewModel?.PodcastDescriptionNoHtml is null || this.ViewModel?.Podcast?.Title is null)
		{
			return;
		}

		// An HTML description opens in a modal page with the raw Description; otherwise the text
		// without HTML is shown in an alert.
		if (this.ViewModel.IsHtmlDescription)
		{
			var page = new EpisodeDescriptionpage(this.ViewModel.Podcast.Title, this.ViewModel.Podcast.Description);
			this.Navigation.PushModalAsync(page).FireAndForgetSafeAsync();
		}
		else
		{
			this.DisplayAlert(
				this.ViewModel.Podcast.Title,
				this.ViewModel.PodcastDescriptionNoHtml,
				Translations.Global_Ok).FireAndForgetSafeAsync();
		}
	}

	private void Handle_LoadMoreItemsTapped(object sender, EventArgs e) => this.ViewModel.LoadMoreAsync().FireAndForgetSafeAsync();

	/// <summary>
	/// The sort asked
	/// </summary>
	public void Handle_SortTapped(object sender, EventArgs e) => this.HandleSortAsync().FireAndForgetSafeAsync();

	private async Task HandleSortAsync()
	{
		string? result;
		// The two duration choices are offered only when the view model allows sorting by
		// duration; the other four are always listed.
		if (this.ViewModel.CanSortByDuration)
		{
			result = await this.DisplayActionSheet(
				Translations.PodcastDetails_Sort_PopupTitle,
				Translations.Global_DoNothing,
				null,
				Translations.PodcastDetails_Sort_Choice_ByDateDescending,
				Translations.PodcastDetails_Sort_Choice_ByDateAscending,
				Translations.PodcastDetails_Sort_Choice_ByDurationAscending,
				Translations.PodcastDetails_Sort_Choice_ByDurationDescending,
				Translations.PodcastDetails_Sort_Choice_ByNameAscending,
				Translations.PodcastDetails_Sort_Choice_ByNameDescending);
		}
		else
		{
			result = await this.DisplayActionSheet(
				Translations.PodcastDetails_Sort_PopupTitle,
				Translations.Global_DoNothing,
				null,
				Translations.PodcastDetails_Sort_Choice_ByDateDescending,
				Translations.PodcastDetails_Sort_Choice_ByDateAscending,
				Translations.PodcastDetails_Sort_Choice_ByNameAscending,
				Translations.PodcastDetails_Sort_Choice_ByNameDescending);
		}

		// The chosen label is compared with the translated strings. Cancel or dismissal matches
		// none, so the sort stays as it is.
		if (result == Translations.PodcastDetails_Sort_Choice_ByDateAscending)
		{
			this.ViewModel.ApplySortAsync(EpisodesSortChoice.DateAsc).FireAndForgetSafeAsync();
		}
		else if (result == Translations.PodcastDetails_Sort_Choice_ByDateDescending)
		{
			this.ViewModel.ApplySortAsync(EpisodesSortChoice.DateDsc).FireAndForgetSafeAsync();
		}
		else if (result == Translations.PodcastDetails_Sort_Choice_ByDurationAscending)
		{
			this.ViewModel.ApplySortAsync(EpisodesSortChoice.DurationAsc).FireAndForgetSafeAsync();
		}
		else if (result == Translations.PodcastDetails_Sort_Choice_ByDurationDescending)
		{
			this.ViewModel.ApplySortAsync(EpisodesSortChoice.DurationDsc).FireAndForgetSafeAsync();
		}
		else if (result == Translations.PodcastDetails_Sort_Choice_ByNameAscending)
		{
			this.ViewModel.ApplySortAsync(EpisodesSortChoice.NameAsc).FireAndForgetSafeAsync();
		}
		else if (result == Translations.PodcastDetails_Sort_Choice_ByNameDescending)
		{
			this.ViewModel.ApplySortAsync(EpisodesSortChoice.NameDsc).FireAndForgetSafeAsync();
		}
	}

	private void Handle_AddToLibraryTapped(object sender, EventArgs e) => this.ViewModel.AddToLibraryAsync().FireAndForgetSafeAsync();

	private void Handle_SetAllAsListenedTapped(object sender, EventArgs e) => this.ViewModel.SetAsFullyListenedAsync().FireAndForgetSafeAsync();

	private void Handle_PlayAllTapped(object sender, EventArgs e) => this.ViewModel.PlayAllNotReadAsync().FireAndForgetSafeAsync();

	private void Handle_RemoveFromLibraryTapped(object sender, EventArgs e) => this.ViewModel.RemoveFromLibraryAsync().FireAndForgetSafeAsync();

	private void Handle_PodcastMoreActionTapped(object sender, EventArgs e) => this.MoreActionForPodcastAsync().FireAndForgetSafeAsync();

	private async Task MoreActionForPodcastAsync()
	{
		try
		{
			if (this.ViewModel?.Podcast is null)
			{
				return;
			}

			// Base order before insertions: share, share feed URL, set as listened, download all
			// non-listened.
			var options = new List<string>
			{
				Translations.Podcast_Menu_Share,
				Translations.Podcast_Menu_ShareFeedUrl,
				Translations.Podcast_SetAsListened,
				Translations.Podcast_DownloadAllNonListenedEpisodes
			};

			if (this.ViewModel.HaveListenedEpisode)
			{
				// Index 3 places "set as not listened" just after "set as listened" and before the
				// download option.
				options.Insert(3, Translations.Podcast_SetAsNotListened);
			}

			if (this.ViewModel.Podcast is not null)
			{
				// Inserted at 0 after the insertion above. With listened episodes the final order
				// starts: search, share, share feed URL, set listened, set not listened, download.
				options.Insert(0, Translations.Podcast_Menu_SearchInPodcastPage);
			}

			// Manual synchronisation is offered only when synchronisation is paused; the settings
			// entry appears whenever settings are loaded.
			if (this.ViewModel.PodcastSettings is not null)
			{
				if (this.ViewModel.PodcastSettings.IsSynchronizationPaused)
				{
					options.Add(Translations.Podcast_ManualSynchronisation);
				}

				options.Add(Translations.Podcast_Menu_OpenPodcastSettings);
			}

			// Exactly one of subscribe or unsubscribe is shown, chosen by library membership.
			options.Add(this.ViewModel.IsInLibrary ? Translations.Podcast_Menu_Unsubscribe : Translations.Podcast_Menu_Subscribe);

			if (this.ViewModel.Podcast?.HasCredential ?? false)
			{
				options.Add(Translations.Podcast_ChangeCredentials);
			}

			if (SettingsService.IsDebugEnabled)
			{
				options.Add(DebugInfosMenuItem);
			}

			// Falls back to a single space as the sheet title when the podcast has no title.
			var result = await this.DisplayActionSheet(
				this.ViewModel.Podcast.Title ?? " ",
				Translations.Global_DoNothing,
				null,
				options.ToArray());

			if (result == Translations.Podcast_SetAsListened)
			{
				await this.ViewModel.SetAsFullyListenedAsync();
			}
			else if (result == Translations.Podcast_SetAsNotListened)
			{
				await this.ViewModel.SetAsFullyNotListenedAsync();
			}
			else if (result == Translations.Podcast_Menu_SearchInPodcastPage)
			{
				await this.Navigation.PushModalAsync(new SearchInPodcast.SearchInPodcastPage(this.ViewModel, this));
			}
			else if (result == Translations.Podcast_Menu_Subscribe)
			{
				await this.ViewModel.AddToLibraryAsync();
			}
			else if (result == Translations.Podcast_Menu_Unsubscribe)
			{
				await this.ViewModel.RemoveFromLibraryAsync();
			}
			else if (result == Translations.Podcast_Menu_Share)
			{
				// The share text joins title, author, description and URI; the share task is not
				// awaited.
				Share.RequestAsync(
					$"{this.ViewModel.Podcast.Title}, {this.ViewModel.Podcast.Author} : {this.ViewModel.Podcast.Description} {this.ViewModel.Podcast.Uri}",
					Translations.Podcast_Menu_ShareShort);
			}
			else if (result == Translations.Podcast_Menu_ShareFeedUrl)
			{
				Share.RequestAsync(this.ViewModel.Podcast.FeedUrl, Translations.Podcast_Menu_ShareShort);
			}
			else if (result == Translations.Podcast_DownloadAllNonListenedEpisodes)
			{
				// Only episodes that are not listened and carry Data are queued; each download
				// starts without awaiting, so they run side by side.
				foreach (var episode in this.ViewModel.Episodes.Where(ep => !ep.IsListened && ep.Data is not null))
				{
					episode.DownloadAsync("ask to download non listened", false);
				}
			}
			else if (result == Translations.Podcast_ManualSynchronisation)
			{
				// Forces a refresh without iTunes, as the automatic sync is paused.
				await this.ViewModel.RefreshAsync(true, false);
			}
			else if (result == Translations.Podcast_Menu_OpenPodcastSettings)
			{
				PodcastSettings? podcastSetting = this.ViewModel.PodcastSettings;
				await this.Navigation.PushModalAsync(new PodcastSettingsPage(podcastSetting));
			}
			else if (result == DebugInfosMenuItem)
			{
				// Loads the settings through a fresh query, creating them if needed, instead of
				// using the view model's copy. It shows LastSyncError, or "No error" when that is
				// blank.
				var getSettings = new GetOrCreatePodcastSettingsLocalQuery(this.ViewModel?.Podcast?.Id);
				var podcastSetting = await getSettings.ExecuteAsync();
				var debugInfo = podcastSetting.LastSyncError;

				if (string.IsNullOrWhiteSpace(debugInfo))
				{
					debugInfo = "No error";
				}

				ServiceLocatorPodcast.MessageService.DisplayMessage(DebugInfosMenuItem.ToUpperInvariant(), debugInfo, null, Translations.Global_Ok);
			}
			else if (result == Translations.Podcast_ChangeCredentials)
			{
				// The value entered in the prompt goes straight to the view model, then a
				// confirmation toast is shown.
				var newPassword = await this.DisplayPromptAsync(
					Translations.Podcast_ChangeCredentials,
					Translations.Podcast_ChangeCredentials_NewPasswordTitle,
					"OK",
					"Cancel");
				this.ViewModel.ChangePodcastPassword(newPassword);

				ServiceLocatorPodcast.MessageService.DisplayToastAsync(Translations.Podcast_ChangeCredentials_Confirmation);
			}
		}
		catch (Exception ex)
		{
			// The error is shown to the user and also recorded; the returned tasks are not
			// awaited.
			ErrorManagementService.DisplayErrorAsync(ex);
			ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PodcastDetailsPage), nameof(this.MoreActionForPodcastAsync));
		}
	}
	/// <summary>
	/// Left swipe: removes the episode if it is already queued. Otherwise it adds the podcast to
	/// the library when needed and, depending on the user setting, plays the episode after the
	/// current one or appends it to the queue.
	/// </summary>
	private void Handle_LeftActionTriggered(object sender, object e)
	{
		if (sender is Element { BindingContext: PodcastEpisodeViewModel episode } )
		{
			if (episode.IsInThePlayqueue)
			{
				episode.RemoveFromPlayQueueAsync();
			}
			else
			{
				if (!this.ViewModel.IsInLibrary)
				{
					this.ViewModel.AddToLibraryAsync();
				}

				var leftSwipeAction = SettingsService.SelectedLeftSwipeAction;
				if (leftSwipeAction == SwipeAction.AfterCurrent)
				{
					episode.PlayAfterCurrentAsync();
				}
				else
				{
					episode.AddToQueueAsync(false);
				}
			}
		}
	}

	private void OnItemLongPressed(object sender, EventArgs e)
	{
		if (sender is Element element && element.BindingContext is PodcastEpisodeViewModel vm)
		{
			// Same episode menu as the more-action button; the task is discarded because the menu
			// method catches its own exceptions.
			MoreActionForEpisodeAsync(
				this.ViewModel,
				vm,
				this,
				this.ScreenshotableView);
		}
	}

	private void Handle_MoreActionTapped(object sender, EventArgs e)
	{
		if (sender is Element { BindingContext: PodcastEpisodeViewModel episode })
		{
			// ScreenshotableView is passed so the share option can fall back to sharing a
			// screenshot.
			MoreActionForEpisodeAsync(
				this.ViewModel,
				episode,
				this,
				this.ScreenshotableView);
		}
	}

	/// <summary>
	/// Static, taking the view model, page and screenshot view as arguments instead of using
	/// instance state, so any page holding these objects can show the episode menu. The chosen
	/// option is matched against translated labels and any exception is displayed and recorded.
	/// </summary>
	internal static async Task MoreActionForEpisodeAsync(
		PodcastDetailsViewModel viewModel,
		PodcastEpisodeViewModel episode,
		Page page,
		ScreenshotableContent screenShotableView)
	{
		try
		{
			// Records which episode the menu targets before the sheet opens.
			viewModel.SelectedEpisode = episode;

			// Several labels depend on state. The download entry has three states: delete when
			// downloaded, cancel while downloading, download otherwise.
			var options = new List<string>
			{
				Translations.Episode_Play,
				episode.IsInThePlayqueue ? Translations.Episode_RemoveFromQueue : Translations.Episode_AddToQueue,
				episode.IsDownloaded ? Translations.Episode_DeleteDownload : (episode.IsDownloading ? Translations.Episode_CancelDownload : Translations.Episode_Download),
				episode.IsListened ? Translations.Episode_SetAsNotListened : Translations.Episode_SetAsListened,
				Translations.Episode_SetAsListenedWithPrevious,
				Translations.PodcastEpisode_Menu_Share,
				Translations.Episode_Menu_SeeFullDescription
			};

			if (episode.IsDownloading)
			{
				if (episode.CurrentDownload?.IsWaitingForWifi == true)
				{
					// Inserted at 3, just after the cancel-download label. If "play after current"
					// is inserted later at 1, this entry moves to index 4.
					options.Insert(3, Translations.Episode_ForceDownloadOnMobile);
				}
			}

			var audioService = ServiceLocatorPodcast.AudioService;

			if (audioService.CurrentlyPlaying != null)
			{
				// The head of the play queue counts as the current episode; its Data.Id is
				// compared with this episode's Data.Guid.
				var currentPlaying = audioService.PlayQueue.FirstOrDefault()?.Data.Id;

				// Offered only when something is playing, this episode is not at the head of the
				// queue, and the queue holds more than one item.
				if (currentPlaying != episode.Data.Guid && audioService.PlayQueue.Count > 1)
				{
					options.Insert(1, Translations.Episode_PlayAfterCurrent);
				}
			}

			var result = await page.DisplayActionSheet(
				episode.Data.Title,
				Translations.Global_DoNothing,
				null,
				options.ToArray());

			if (result == Translations.Episode_Play)
			{
				await viewModel.PlayAsync(episode);
			}
			else if (result == Translations.Episode_AddToQueue)
			{
				// Queue actions first add the podcast to the library if needed; neither call is
				// awaited.
				if (!viewModel.IsInLibrary)
				{
					viewModel.AddToLibraryAsync();
				}

				viewModel.AddToQueueAsync(episode);
			}
			else if (result == Translations.Episode_RemoveFromQueue)
			{
				if (!viewModel.IsInLibrary)
				{
					viewModel.AddToLibraryAsync();
				}

				episode.RemoveFromPlayQueueAsync();
			}
			else if (result == Translations.Episode_Download)
			{
				viewModel.DownloadEpisodeAsync(
					episode,
					"asked from podcast details page",
					false);
			}
			else if (result == Translations.Episode_CancelDownload)
			{
				episode.CancelDownload(false);
			}
			else if (result == Translations.Episode_ForceDownloadOnMobile)
			{
				// Cancels the download that is waiting for Wi-Fi, then restarts it with the
				// force-mobile flag set to true.
				episode.CancelDownload(true);
				viewModel.DownloadEpisodeAsync(
					episode,
					"asked from podcast details page (forced download on mobile)",
					true);
			}
			else if (result == Translations.Episode_DeleteDownload)
			{
				episode.DeleteDownloadAsync();
			}
			else if (result == Translations.Episode_SetAsListened)
			{
				viewModel.SetAsListenedAsync(episode);
			}
			else if (result == Translations.Episode_SetAsListenedWithPrevious)
			{
				viewModel.SetAsListenedWithPreviousOneAsync(episode);
			}
			else if (result == Translations.Episode_SetAsNotListened)
			{
				viewModel.SetAsNotListenedAsync(episode);
			}
			else if (result == Translations.Episode_PlayAfterCurrent)
			{
				if (!viewModel.IsInLibrary)
				{
					viewModel.AddToLibraryAsync();
				}

				episode.PlayAfterCurrentAsync();
			}
			else if (result == Translations.Episode_Menu_SeeFullDescription)
			{
				if (episode.IsHtmlDescription)
				{
					var episodePage = new EpisodeDescriptionpage(episode.Data.Title, episode.Data.Description);
					await page.Navigation.PushModalAsync(episodePage);
				}
				else
				{
					await page.DisplayAlert(
						episode.ParentPodcast.Title,
						episode.Data.Title + "\n" + "\n" + episode.DescriptionNoHtmlNewLineCache,
						Translations.Global_Ok);
				}
			}
			else if (result == Translations.PodcastEpisode_Menu_Share)
			{
				// Sharing falls back in steps: the episode link if present, else a link looked up
				// through iTunes when an iTunes id exists, else a screenshot of the view.
				if (string.IsNullOrEmpty(episode.Data.Link))
				{
					if (episode.ParentPodcast.ItunesId != null)
					{
						try
						{
							var link = await new GetPodcastEpisodeUrlFromItunesQuery(
								episode.ParentPodcast.ItunesId,
								episode.Data.RealId)
								.ExecuteAsync();

							// The Uri is set only when the link parses; with RelativeOrAbsolute
							// most non-empty strings are accepted.
							var shareRequest = new ShareTextRequest(episode.ParentPodcast.Title, link)
							{
								Uri = Uri.TryCreate(link, UriKind.RelativeOrAbsolute, out _) ? link : null
							};

							// The share call is posted to the main thread.
							MainThread.BeginInvokeOnMainThread(() => Share.RequestAsync(shareRequest));
						}
						catch (Exception ex)
						{
							// if is is not possible, share the screenshot
							ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PodcastDetailsPage), nameof(MoreActionForEpisodeAsync));
							screenShotableView.ShareAsync(episode.ParentPodcast.Title, episode.Data.Title);
						}
					}
					else
					{
						// if is is not possible, share the screenshot
						screenShotableView.ShareAsync(episode.ParentPodcast.Title, episode.Data.Title);
					}
				}
				else
				{
					var shareRequest = new ShareTextRequest(episode.ParentPodcast.Title, episode.Data.Link)
					{
						Uri = Uri.TryCreate(episode.Data.Link, UriKind.RelativeOrAbsolute, out _) ? episode.Data.Link : null
					};

					MainThread.BeginInvokeOnMainThread(() => Share.RequestAsync(shareRequest));
				}
			}
		}
		catch (Exception ex)
		{
			ErrorManagementService.DisplayErrorAsync(ex);
			ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PodcastDetailsPage), nameof(MoreActionForEpisodeAsync));
		}
	}

	private void SwipeWrapper_SwipeStarted(object sender, EventArgs e)
	{
		if (sender is SwipeWrapper wrapper && wrapper.BindingContext is PodcastEpisodeViewModel vm)
		{
			// Colours the right-swipe action by state: green when the episode is listened (the
			// swipe marks it not listened), red when it is not (the swipe marks it listened).
			wrapper.RightActionColor = vm.IsListened ? Colors.Green : Colors.Red;
		}
	}

	/// <summary>
	/// Right swipe toggles the listened state, adding the podcast to the library first when it is
	/// not already in it.
	/// </summary>
	private void Handle_RightActionTriggered(object sender, object e)
	{
		if (sender is Element { BindingContext: PodcastEpisodeViewModel episode })
		{
			if (!this.ViewModel.IsInLibrary)
			{
				this.ViewModel.AddToLibraryAsync();
			}

			if (episode.IsListened)
			{
				this.ViewModel.SetAsNotListenedAsync(episode);
			}
			else
			{
				this.ViewModel.SetAsListenedAsync(episode);
			}
		}
	}

	/// <summary>
	/// An async void event handler, so exceptions are caught here; nothing upstream could observe
	/// them.
	/// </summary>
	private async void SwipeWrapper_Tapped(object sender, object e)
	{
		var episode = (sender as Element)?.BindingContext as PodcastEpisodeViewModel;

		try
		{
			// When the sender's context is not an episode, a completed task is awaited and nothing
			// plays.
			await (episode?.PlayAsync(false) ?? Task.CompletedTask);
		}
		catch (Exception ex)
		{
			ErrorManagementService.DisplayErrorAsync(ex);
			ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PodcastDetailsPage), nameof(this.SwipeWrapper_Tapped));
		}
	}

	private void Handle_PodcastImageTapped(object sender, TappedEventArgs e) => ToggleFullscreenImage();

	/// <inheritdoc />
	protected override bool OnBackButtonPressed()
	{
		try
		{
			// A back press closes the full-screen image first; returning true consumes the press
			// so the page stays.
			if (this.IsFullScreenImageDisplayed())
			{
				this.ToggleFullscreenImage();
				return true;
			}

			return base.OnBackButtonPressed();
		}
		catch (Exception ex)
		{
			ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PodcastDetailsPage), nameof(this.OnBackButtonPressed));
		}

		// Reached only after an exception was recorded; false lets the default back handling
		// proceed.
		return false;
	}
}
