/*
 * Carries play/pause requests from the media notification to the audio service. It initialises
 * background services including audio, then waits briefly for DroidAudioService.Instance before
 * forwarding the "PAUSE_OR_PLAY" action.
 */
using Android.App;
using Android.Content;

using Podcasts.Droid.Services;

using System.Threading.Tasks;

namespace Podcasts.Droid.Infra
{

    [BroadcastReceiver]
    public class NotificationBroadcastReceiver : BroadcastReceiver
    {
        public NotificationBroadcastReceiver()
        {
        }

        public override void OnReceive(Context context, Intent intent)
        {
            var action = intent.GetStringExtra("PAUSE_OR_PLAY");
            if (string.IsNullOrWhiteSpace(action))
            {
                return;
            }

            Setup.Init(true, true);
            // OnReceive returns without waiting, so the wait and the forwarded action run after
            // the broadcast has returned.
            _ = WaitDroidAudioService(action);
        }

        private static async Task WaitDroidAudioService(string action)
        {
            // The loop polls with count 3, 2, 1 and 0, which is at most four 500 ms waits (2
            // seconds). If no instance appears in that time, the action is dropped.
            var count = 3;
            var result = DroidAudioService.Instance;
            while (result == null && count >= 0)
            {
                await Task.Delay(500);
                result = DroidAudioService.Instance;
                count--;
            }
            result?.ManageActionFromNotification(action);
        }
    }
}
