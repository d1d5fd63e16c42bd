/*
 * Handles user messaging on Android: toasts with short-lived duplicate suppression, the
 * notification permission prompt, a store link, and notifications for new episodes, debug messages
 * and the streaming-not-allowed warning. Every notification path takes one static async lock and
 * then goes through DisplayNotificationAsync. That method makes sure the channel exists, builds a
 * notification whose tap opens the app, and posts it under an id. The id comes from GetUniqueId
 * unless the caller passes one. New-episode notifications can carry three actions, each a
 * broadcast to PlayEpisodeBroadcastReceiver holding the episode id, an action name and the
 * notification id.
 */
using Plugin.InAppBilling;
using Podcasts.AsyncHelpers;
using Podcasts.Helpers;
using Podcasts.Services;
using Plugin.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Podcasts.Models;
using Android.App;
using Android.Content;
using AndroidX.Core.Content;
using Android.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Graphics.Drawable;

namespace Podcasts.Droid.Services
{
	public partial class DroidMessageService : MessageServiceBase
	{
        /// <summary>
        /// A fixed id, so a new warning replaces the previous one and
        /// HideNotificationStreamingNotAllowedAsync can cancel it.
        /// </summary>
        const int STREAMING_NOT_ALLOWED_NOTIFICATION_ID = 132324343;
		const string STREAMING_NOT_ALLOWED_CHANNEL_ID = "STREAMING_NOT_ALLOWED_CHANNEL_ID";
		const string DEBUG_CHANNEL_ID = "DEBUG";
		const string NEW_EPISODE_FOUND_CHANNEL_ID = "NEW_EPISODE_FOUND";

		/// <summary>
		/// Intent extra keys and action values placed on the notification action intents below.
		/// </summary>
		internal const string ParameterName_Notification = "Notification";
		internal const string ParameterName_NotificationId = "NotificationId";
        internal const string EpisodeIdToPlay = "EpisodeIdToPlay";
        internal const string Action = "Action";
		internal const string NotifAction_Play = "Play";
        internal const string NotifAction_AddToPlayqueue = "AddToPlayqueue";
        internal const string NotifAction_PlayAfterCurrent = "PlayAfterCurrent";
		internal const string NotifAction_SetAsListened = "SetAsListened";
		/// <summary>
		/// Request code passed with the notification permission request.
		/// </summary>
		internal static readonly int REQUEST_POST_NOTIFICATIONS = 2223;

        /// <summary>
        /// Static, so notification work is serialized across all instances of this service.
        /// </summary>
        private static readonly AsyncLock _DisplayNotificationsAsyncLock = new AsyncLock();
        /// <summary>
        /// Together with the date below, used to drop a toast that repeats the last one within two
        /// seconds.
        /// </summary>
        private string _lastMessageDisplayed = string.Empty;
        private DateTime _lastMessageDisplayDate = DateTime.MinValue;
		private int previouslyUsedId;



        /// <summary>
        /// Persisted in settings, so the prompt is skipped across app restarts once it has been
        /// shown.
        /// </summary>
        public static bool AskedForNotificationPermissionOnce 
		{
			get => CrossSettings.Current.GetValueOrDefault("AskedForNotificationPermissionOnce", false);
            set => CrossSettings.Current.AddOrUpdateValue("AskedForNotificationPermissionOnce", value);
		}

		public override Task DisplayToastAsync(string content, string title, bool longDisplay, bool center,
			CancellationToken cancellationToken)
		{
			return DisplayToastAsync(content, title, longDisplay, center, false, cancellationToken);
		}

		/// <summary>
		/// Checks run in order. If permission is already granted, or the OS is older than Android
		/// 13 where notification permission is not requested at runtime, nothing happens. Otherwise
		/// the prompt is shown only once unless force is true. The flag is set whatever the user
		/// answers.
		/// </summary>
		public override void AskForNotificationPermissionOnce(bool force = false)
		{
            if (ContextCompat.CheckSelfPermission(Android.App.Application.Context, Android.Manifest.Permission.PostNotifications) == Android.Content.PM.Permission.Granted)
				return;
			if (Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.Tiramisu)
				return;
			if (AskedForNotificationPermissionOnce && !force)
				return;
            AndroidX.Core.App.ActivityCompat.RequestPermissions(Platform.CurrentActivity, new string[] { Android.Manifest.Permission.PostNotifications }, REQUEST_POST_NOTIFICATIONS);
            AskedForNotificationPermissionOnce = true;
		}

		public Task DisplayToastAsync(string content, string title, bool longDisplay, bool center,
			bool noBeginInvokeOnMainThread, CancellationToken cancellationToken)
		{
			// Compares content+title without regard to case. A toast at t=0 makes an identical one
			// at t=1.5s a no-op, while one at t=2.5s is shown. Only shown toasts update the
			// timestamp.
			if (_lastMessageDisplayed.Equals(content + title, StringComparison.InvariantCultureIgnoreCase))
			{
				if ((DateTime.UtcNow - _lastMessageDisplayDate).TotalSeconds <= 2)
				{
					return Task.CompletedTask;
				}
			}

			_lastMessageDisplayed = content + title;
			_lastMessageDisplayDate = DateTime.UtcNow;

			// When true, the toast is shown on the calling thread; otherwise it is queued on the
			// main thread.
			if (noBeginInvokeOnMainThread)
			{
				DisplayToastInternal(content, title, longDisplay, center, cancellationToken);
			}
			else
			{
				//We suppose that we are not in a thread created via Device.BeginInvokeOnMainThread !
				MainThread.BeginInvokeOnMainThread(() =>
				{
					DisplayToastInternal(content, title, longDisplay, center, cancellationToken);
				});
			}

			// When the toast is queued, the task completes before it is displayed.
			return Task.CompletedTask;
		}

		/// <summary>
		/// Opens the store page for the app's package. The call is not awaited, so the method
		/// returns before the page opens.
		/// </summary>
		public override void RateAppAsync()
		{
			var packageName = "com.lorvavex.Podcasts";
			var storeUrl = "https://play.google.com/store/apps/details?id=" + packageName;
			Browser.OpenAsync(storeUrl);
		}

        public override async Task DisplayNewEpisodeFoundAsync(string title, string content, string episodeId)
        {
            using (await _DisplayNotificationsAsyncLock.LockAsync())
            {
                //using notification id so they are all display on top of another instead of overriding
                var notifUniqueId = await GetUniqueId();

                var context = GetContext();

                // Each pending intent gets its own request code. The three intents target the same
                // receiver, and with UpdateCurrent a shared request code would overwrite the
                // extras of the earlier ones.
                var actionCodeId = await GetUniqueId();
                var actions = new List<AndroidX.Core.App.NotificationCompat.Action>();
                // Without an episode id the action list stays empty and the notification has no
                // buttons.
                if (!string.IsNullOrEmpty(episodeId))
                {
                    //warning order is important here
                    var playIntent = new Android.Content.Intent(context, typeof(Podcasts.Droid.Infra.PlayEpisodeBroadcastReceiver));
                    playIntent.PutExtra(EpisodeIdToPlay, episodeId);
                    playIntent.PutExtra(Action, NotifAction_Play);
					playIntent.PutExtra(ParameterName_NotificationId, notifUniqueId);
                    PendingIntent playIntentPendingIntent = PendingIntent.GetBroadcast(context, actionCodeId, playIntent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Mutable);

                    actionCodeId = await GetUniqueId();
                    var secondActionIntent = new Android.Content.Intent(context, typeof(Podcasts.Droid.Infra.PlayEpisodeBroadcastReceiver));
                    secondActionIntent.PutExtra(EpisodeIdToPlay, episodeId);
					secondActionIntent.PutExtra(ParameterName_NotificationId, notifUniqueId);
                    // The second button follows the left-swipe setting: add to play queue, or
                    // otherwise play after current.
                    bool leftActionAddToPlayqueue = SettingsService.SelectedLeftSwipeAction == Models.SwipeAction.AddToPlayqueue;
                    secondActionIntent.PutExtra(Action, leftActionAddToPlayqueue ? NotifAction_AddToPlayqueue : NotifAction_PlayAfterCurrent);
                    PendingIntent secondActionPendingIntent = PendingIntent.GetBroadcast(context, actionCodeId, secondActionIntent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Mutable);

					actionCodeId = await GetUniqueId();
                    var thirdActionIntent = new Android.Content.Intent(context, typeof(Podcasts.Droid.Infra.PlayEpisodeBroadcastReceiver));
                    thirdActionIntent.PutExtra(EpisodeIdToPlay, episodeId);
					thirdActionIntent.PutExtra(Action, NotifAction_SetAsListened);
					thirdActionIntent.PutExtra(ParameterName_NotificationId, notifUniqueId);
                    PendingIntent thirdActionPendingIntent = PendingIntent.GetBroadcast(context, actionCodeId, thirdActionIntent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Mutable);

                    actions = new List<AndroidX.Core.App.NotificationCompat.Action>();
		            actions.Add(new AndroidX.Core.App.NotificationCompat.Action(Resource.Drawable.icon_play
                        , Podcasts.i18n.Translations.EpisodeNotification_Play, playIntentPendingIntent));
	                actions.Add(new AndroidX.Core.App.NotificationCompat.Action(Resource.Drawable.icon_addtoplaylist
                        , leftActionAddToPlayqueue ? Podcasts.i18n.Translations.EpisodeNotification_AddToPlayqueue : Podcasts.i18n.Translations.EpisodeNotification_PlayAfterCurrent , secondActionPendingIntent));
                    actions.Add(new AndroidX.Core.App.NotificationCompat.Action(Resource.Drawable.ic_check_circle
                        , Podcasts.i18n.Translations.EpisodeNotification_SetAsRead , thirdActionPendingIntent));
                }

                // Posts under notifUniqueId, the same id carried by the action intents.
                await DisplayNotificationAsync(title, content, Podcasts.i18n.Translations.Notification_Channel_NewEpisodeFound, NEW_EPISODE_FOUND_CHANNEL_ID, actions, notifUniqueId);
            }
        }

        /// <summary>
        /// Falls back to the background job service instance when reading the application context
        /// throws.
        /// </summary>
        static Context GetContext()
        {
            try
            {
                return Android.App.Application.Context; //in background, Android.App.Application.Context can be unavailable
            }
            catch (Exception)
            {
                return com.lorvavex.podcasts.JobSchedulersServices.BackgroundUpdateJobService.Instance; 
            }
        }

        public override async Task DisplayDebugNotificationAsync(string content, string title = "Debug")
		{
			using (await _DisplayNotificationsAsyncLock.LockAsync())
			{
				// A debug notification gets a fresh id each time, so debug notifications stack
				// instead of replacing each other.
				await DisplayNotificationAsync(title, content, "Debug", DEBUG_CHANNEL_ID);
			}
		}

		public override async Task DisplayNotificationStreamingNotAllowedAsync(string content, string title)
		{
            using (await _DisplayNotificationsAsyncLock.LockAsync())
            {
                await DisplayNotificationAsync(title, content, "Streaming not allowed warnings", STREAMING_NOT_ALLOWED_CHANNEL_ID, null, STREAMING_NOT_ALLOWED_NOTIFICATION_ID);
            }
		}

		public override async Task HideNotificationStreamingNotAllowedAsync()
		{
            using (await _DisplayNotificationsAsyncLock.LockAsync())
            {
                var notificationManager = (NotificationManager)GetContext().GetSystemService(Android.Content.Context.NotificationService);
                notificationManager.Cancel(STREAMING_NOT_ALLOWED_NOTIFICATION_ID);
            }
		}

        /// <summary>
        /// uniqueIdToUse lets callers post under an id they chose in advance; otherwise a new id is
        /// generated.
        /// </summary>
        private async Task DisplayNotificationAsync(string title, string content, string channelName, string channelId, List<AndroidX.Core.App.NotificationCompat.Action>? actions = null, int? uniqueIdToUse = null)
		{

            var uniqueId = uniqueIdToUse ?? await GetUniqueId();
            
			EnsureChannelExists(channelName, channelId);

			var context = GetContext();
			NotificationCompat.Builder builder;

			// On Android 8.0 and later the builder is tied to the channel created above.
			if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
			{
				builder = new NotificationCompat.Builder(context, channelId);
			}
			else
			{
				builder = new NotificationCompat.Builder(context);
			}

			// Tapping the notification brings the app's launch activity forward. ClearTop clears
			// activities above it, and request code 0 with UpdateCurrent reuses one pending
			// intent.
			Android.Content.Intent? launchIntent = context.PackageManager.GetLaunchIntentForPackage(context.PackageName);
			launchIntent.AddFlags(Android.Content.ActivityFlags.ClearTop);
			PendingIntent pendingIntent = PendingIntent.GetActivity(context, 0, launchIntent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Mutable);

			builder.SetContentTitle(title)
				.SetContentText(content)
				.SetSmallIcon(Resource.Drawable.sleepIcon)
				.SetContentIntent(pendingIntent);

			// Failures to set the color or add actions are recorded, and the notification is still
			// posted without them.
			try
			{
				builder.SetColor(ContextCompat.GetColor(context, Resource.Color.colorSecondary));
			}
			catch (Exception ex)
			{
				ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(DroidMessageService), "DisplayNotificationAsync::SetColor");
			}

			try
			{
				if (actions != null)
				{
					foreach (var action in actions)
					{
						builder.AddAction(action);
					}
				}
			}
			catch (Exception ex)
			{
				ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(DroidMessageService), "DisplayNotificationAsync::SetActions");
			}
			// Big-text style lets long content expand past one line.
			builder.SetStyle(new NotificationCompat.BigTextStyle().SetBigContentTitle(title).BigText(content));
			Android.App.Notification notification = builder.Build();

            var notificationManager = (NotificationManager)context.GetSystemService(Android.Content.Context.NotificationService);
            notificationManager.Notify(uniqueId, notification);
		}

		/// <summary>
		/// The id is the low 32 bits of the current UTC ticks, which are 100-nanosecond units. It
		/// is compared only with the last id issued by this instance. On a match it takes a new
		/// reading and waits 10 ms before checking again.
		/// </summary>
		async Task<int> GetUniqueId()
		{
			var uniqueId = (int)DateTime.UtcNow.Ticks;
			//check it was not use before
			while (uniqueId == previouslyUsedId)
			{
				uniqueId = (int)DateTime.UtcNow.Ticks;
				await Task.Delay(10);
			}

			previouslyUsedId = uniqueId;
			return uniqueId;

		}

		/// <summary>
		/// Channel names already checked in this process. Only names are stored, not ids.
		/// </summary>
		private static readonly List<string> _alreadyCheckedChannel = new List<string>();

		internal static void EnsureChannelExists(string channelName, string channelId)
		{
			//Logic for Android Oreo (8.0)
			if (Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.O)
			{
				return;
			}

			// A channel name already recorded returns without querying the NotificationManager.
			if (_alreadyCheckedChannel.Contains(channelName))
			{
				return;
			}

			Android.Content.Context context = GetContext();

			var notificationManager = (NotificationManager)context.GetSystemService(Android.Content.Context.NotificationService);

			//check for the exist
			NotificationChannel channel = notificationManager.GetNotificationChannel(channelId);

			//doesn’t exist, create it (for first time notifying)
			if (channel == null)
			{
				// A new channel gets high importance, no vibration, no lights, and full visibility
				// on the lock screen. An existing channel is left unchanged.
				channel = new NotificationChannel(channelId, channelName,
					Android.App.NotificationImportance.High);
				channel.EnableVibration(false);
				channel.EnableLights(false);
				channel.LockscreenVisibility = NotificationVisibility.Public;
				notificationManager.CreateNotificationChannel(channel);
			}

			// Releases the managed wrapper of the channel object, then records the name so later
			// calls skip the check.
			channel.Dispose();
			_alreadyCheckedChannel.Add(channelName);
		}
	}
}
