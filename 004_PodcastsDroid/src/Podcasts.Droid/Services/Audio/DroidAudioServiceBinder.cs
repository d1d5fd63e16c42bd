/*
 * Android Binder that carries a DroidAudioService instance, so code bound to the service can reach
 * it directly.
 */
using Android.OS;
using Podcasts.Services;
using Podcasts.Services.Background;

namespace Podcasts.Droid.Services.Audio
{
    class DroidAudioServiceBinder : Binder
    {
        public DroidAudioServiceBinder(DroidAudioService service)
        {
            Service = service;
        }

        public DroidAudioService Service { get; private set; }
    }
}
