/*
 * Sends app analytics to three places: a Google Analytics tracker built once in the constructor,
 * Firebase Analytics, and App Center analytics with crash reporting. The service's shared state is
 * the tracker and a property dictionary. SetCurrentPodcastFeedUrl and SetNumberOfPodcast fill that
 * dictionary, and every App Center event from TrackAction and TrackPageView carries it. Exceptions
 * are sent to the tracker as non-fatal hits and also to App Center Crashes. Actions and page views
 * are logged to Firebase as well, except that a page view skips Firebase when there is no current
 * activity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Android.App;
using Application = Android.App.Application;
using Android.Content.Res;
using Android.Gms.Analytics;
using Android.OS;
using Firebase.Analytics;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Podcasts.Services;
using Plugin.Settings;

namespace Podcasts.Droid.Services
{
	public class DroidAnalyticService : IAnalyticService
	{
		private const string TrackCode = "UA-000000000-0";

		private readonly Tracker _tracker;
		private string _numberOfPodcast = string.Empty;
		/// <summary>
		/// Properties attached to every App Center event; each setter overwrites its own key, so
		/// only the latest feed URL and podcast count are sent.
		/// </summary>
		private readonly IDictionary<string, string> _properties = new Dictionary<string, string>();

		public DroidAnalyticService()
		{
			GoogleAnalytics googleAnalytics = GoogleAnalytics.GetInstance(Android.App.Application.Context);
			// Hits are queued locally and sent every 10 seconds instead of one at a time.
			googleAnalytics!.SetLocalDispatchPeriod(10);
			_tracker = googleAnalytics.NewTracker(TrackCode);
			_tracker.EnableExceptionReporting(true);
		}

		public void ConfigureTracker(Tracker tracker)
		{
			// Reuses the stored client id and generates a new GUID only when none is stored. The
			// value is written back, so later runs and UserId see the same id.
			var cid = CrossSettings.Current.GetValueOrDefault("EasyTracker_CustomerId", Guid.NewGuid().ToString());
			CrossSettings.Current.AddOrUpdateValue("EasyTracker_CustomerId", cid);
			tracker.SetClientId(cid);
			var languageCode = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
			tracker.SetLanguage(languageCode);

			// Reported as width x height in pixels, for example "1080x1920".
			tracker.SetViewportSize(Resources.System!.DisplayMetrics!.WidthPixels + "x" + Resources.System.DisplayMetrics.HeightPixels);
		}

		/// <summary>
		/// Returns an empty string until ConfigureTracker has stored a client id.
		/// </summary>
		public string UserId => CrossSettings.Current.GetValueOrDefault("EasyTracker_CustomerId", string.Empty);

		public void SetCurrentPodcastFeedUrl(string feedUrl) => _properties["CurrentPodcastFeedUrl"] = feedUrl ?? string.Empty;

		public void SendException(Exception e, IDictionary<string, string> extraInfo)
			=> SendException(string.Join(", ", extraInfo.Select(info => info.Key + "=" + info.Value)), e);

		public void SendException(string description, Exception e)
		{
			HitBuilders.ExceptionBuilder exceptionBuilder = new HitBuilders.ExceptionBuilder().SetDescription(description).SetFatal(false);
			_tracker.Send(exceptionBuilder.Build());

			Crashes.TrackError(e);
		}

		public void SetNumberOfPodcast(int number)
		{
			// Pads to five digits, so 42 becomes "00042". That same string goes to App Center, the
			// tracker and Firebase.
			_numberOfPodcast = number.ToString("D5");
			_properties["NumberOfPodcasts"] = _numberOfPodcast;

			_tracker.Set("NumberOfPodcasts", _numberOfPodcast);
			FirebaseAnalytics.GetInstance(Application.Context).SetUserProperty("NumberOfPodcasts", _numberOfPodcast);
		}

		public void TrackAction(string categoryName, string actionName)
		{

			var itemParams = new Bundle();
			itemParams.PutString("item_name", actionName);
			itemParams.PutString("value", actionName);
			itemParams.PutString("actionName", actionName);
			// Firebase gets the category with spaces replaced by underscores, so "Episode List" is
			// logged as "Episode_List". The action name is sent under three parameter keys.
			FirebaseAnalytics.GetInstance(Application.Context).LogEvent(categoryName?.Replace(" ", "_"), itemParams);


			var eventTracker = new HitBuilders.EventBuilder().SetCategory(categoryName).SetAction(actionName);
			_tracker.Send(eventTracker.Build());

			Analytics.TrackEvent($"[{categoryName}] {actionName}", _properties);
		}

		public void TrackPageView(string pageName)
		{
			// The Firebase screen_view is logged only when an activity is current. App Center and
			// the tracker below record the page view in every case.
			if(Platform.CurrentActivity != null) {
				Bundle setCurrentScreenParams = new Bundle(1);
				setCurrentScreenParams.PutString("screen_name", pageName);
				FirebaseAnalytics.GetInstance(Application.Context).LogEvent("screen_view", setCurrentScreenParams);
			}

			Analytics.TrackEvent($"[PageView] {pageName}", _properties);

			// The screen name is set on the tracker first, so the screen-view hit, and later hits
			// from this tracker, carry it.
			_tracker.SetScreenName(pageName);
			var pageViewTracker = new HitBuilders.ScreenViewBuilder();
			_tracker.Send(pageViewTracker.Build());
		}
	}
}
