/*
 * Handles a broadcast whose extras name an episode, an action and a notification. After
 * initialising the app, it loads the episode from local storage and either marks it as listened
 * or, once its podcast is found, plays it, queues it or places it after the current episode
 * through the episode view model. Every path, including early returns and failures, runs the
 * finally block, which cancels the notification and then finishes the pending result taken at the
 * start. Exceptions are recorded for analytics, not rethrown.
 */
using System.Linq;
using Android.App;
using Android.Content;
using Podcasts.DataAccess;
using Podcasts.Domain;
using Podcasts.Domain.Enums;
using Podcasts.Helpers;
using Podcasts.Infra;
using Podcasts.Pages;
using Podcasts.Services;

namespace Podcasts.Droid.Infra
{
    [BroadcastReceiver(Name = "com.lorvavex.podcasts.BroadcastReceivers.PlayEpisodeBroadcastReceiver")]
    public class PlayEpisodeBroadcastReceiver : BroadcastReceiver
    {
        /// <summary>
        /// Being async void, nothing awaits this method, so an escaping exception would not reach
        /// the caller; the catch block records them instead.
        /// </summary>
        public override async void OnReceive(Context context, Intent intent)
        {
            // Declared before the try so catch and finally can report it; it stays "unassigned" if
            // reading the extras fails.
            string action = "unassigned";
            var pendingResult = GoAsync(); // the broadcast is over at Finish, not at the first await
            try
            {
                string episodeId = intent.GetStringExtra("EpisodeIdToPlay");
                action = intent.GetStringExtra("Action");

                Setup.Init(true, true);

                // When no audio service is registered, nothing is done and control goes straight
                // to finally.
                if(ServiceLocator.TryResolve<IAudioService>(out var audioService))
                {
                    var episode = await new GetPodcastEpisodeLocalQuery(episodeId).ExecuteAsync();
                    if(episode == null)
                    {
                        return;
                    }

                    // Marking as listened needs only the episode's podcast id, so this branch
                    // skips loading podcasts.
                    if(action == "SetAsListened")
                    {
                        await new SetEpisodeAsListenedQuery(new SeenEpisode(episodeId, episode.PodcastId, ListenedOrigin.User)).ExecuteAsync();
                        Mediator.RaiseEpisodePlayed();
                        return;
                    }

                    var podcasts = await new GetAllPodcastLocalQuery().ExecuteAsync();
                    // The view model needs the podcast as well as the episode, so it is looked up
                    // by the episode's podcast id.
                    var podcast = podcasts.FirstOrDefault(p => p.Id == episode.PodcastId);
                    if(podcast == null)
                    {
                        return;
                    }

                    // Any other action value, including null, matches no case and does nothing.
                    switch (action)
                    {
                        case "Play":
                            await new PodcastEpisodeViewModel(podcast, episode, false, null).PlayAsync(true);
                            break;
                        case "AddToPlayqueue":
                            await new PodcastEpisodeViewModel(podcast, episode, false, null).AddToQueueAsync(false);
                            break;
                        case "PlayAfterCurrent":
                            await new PodcastEpisodeViewModel(podcast, episode, false, null).PlayAfterCurrentAsync();
                            break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                try
                {
                    // Kept in its own try so a failure while recording cannot escape the async
                    // void method.
                    ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PlayEpisodeBroadcastReceiver), $"OnReceive : '{action}'");
                }
                catch (System.Exception)
                {
                }
            }
            finally
            {
                try
                {
                    //si on récupère des notifs de play et qu'on attend (à cause du temps d'init du player)
                    //on a vu des MUR Unrecognized attempt to get lock... 
                    //c'est peut etre parce que la notif n'est pas fermée, d'ou le blocage puis les multiples tentatives
                    int notificationId = intent.GetIntExtra("NotificationId", 0);
                    // GetIntExtra returns 0 when the extra is missing, so notification 0 is
                    // cancelled in that case.
                    var manager = (NotificationManager)context.GetSystemService(Context.NotificationService);
                    manager.Cancel(notificationId);
                }
                catch (System.Exception ex2)
                {
                    ErrorManagementService.RecordExceptionForAnalytic(ex2, nameof(PlayEpisodeBroadcastReceiver), $"OnReceive/finally : '{action}'");
                }

                // Finish comes after the cancel so the broadcast is reported complete only once
                // all the work above has ended.
                pendingResult?.Finish();
            }
        }
    }
}
