/*
 * Pauses the shared DroidAudioService instance on every broadcast it receives, without inspecting
 * the intent's action or extras.
 */
using Android.Content;

using Podcasts.Droid.Services;
using Podcasts.Services;

namespace Podcasts.Droid.Infra
{
    [global::Android.Content.BroadcastReceiver]
    public class BecomingNoisyReceiver : global::Android.Content.BroadcastReceiver
    {
        public BecomingNoisyReceiver()
        {
        }

        public override void OnReceive(Context context, Intent intent)
        {
            DroidAudioService.Instance.Pause();
        }
    }
}
