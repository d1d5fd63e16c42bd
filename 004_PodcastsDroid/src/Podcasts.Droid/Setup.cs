/*
 * Registers the app's services with ServiceLocatorPodcast in three one-time stages, each guarded
 * by its own static flag. The stages are common services, the audio service proxy, and
 * foreground-only services. A foreground call always includes the audio stage. For example, a
 * background Init(true) registers only the common stage. A later Init(false) then adds audio and
 * the foreground stage but skips the common one.
 */
using Android.App;
using Microsoft.AppCenter.Analytics;
using Plugin.InAppBilling;
using Podcasts.Droid;
using Podcasts.Droid.Services;
using Podcasts.Droid.Services.Audio;
using Podcasts.Helpers;
using Podcasts.Services;
using Podcasts.Services.Background;
using Podcasts.Services.InAppPurchase;

namespace Podcasts.Droid
{
    public static class Setup
    {
        private static bool _isInitCommon;
        private static bool _isInitFromForeground;
        private static bool _isAudioServiceInited;

        public static void Init(bool fromBackground, bool initAudioService = false)
        {
            var fromForeground = !fromBackground;
            // Foreground starts always need audio, whatever the caller passed.
            if (fromForeground)
            {
                initAudioService = true;
            }

            if (!_isInitCommon)
            {
                _isInitCommon = true;
                var msgService = new DroidMessageService();

                ServiceLocatorPodcast.RegisterSingleton(new SynchronizationService());
                ServiceLocatorPodcast.RegisterSingleton<IThemeService>(new DroidThemeService());
                ServiceLocatorPodcast.RegisterSingleton(new EpisodeDownloadService());
                ServiceLocatorPodcast.RegisterSingleton<IFilesService>(new DroidFilesService());
                ServiceLocatorPodcast.RegisterSingleton<IAnalyticService>(new DroidAnalyticService());
                ServiceLocatorPodcast.RegisterSingleton<IMessageService>(msgService);
                ServiceLocatorPodcast.RegisterSingleton<IDownloadService>(new DroidDownloadService());
                ServiceLocatorPodcast.RegisterSingleton<IScreenshotService>(new DroidScreenshotService());
                ServiceLocatorPodcast.RegisterSingleton<IBackupAndRestoreService>(new DroidBackupAndRestoreService());
                ServiceLocatorPodcast.RegisterSingleton<IBackgroundSyncManagementService>(new DroidBackgroundSyncManagementService());
            }
            if (initAudioService && !_isAudioServiceInited)
            {
                _isAudioServiceInited = true;

                // An audio service that is already registered is kept. The proxy is registered
                // only when none exists.
                if (ServiceLocatorPodcast.AudioService == null)
                    ServiceLocatorPodcast.RegisterSingleton<IAudioService>(new DroidAudioServiceProxy());
            }
            // In-app purchase, casting and donation services are registered only after a
            // foreground call, so background-only processes never get them.
            if (fromForeground && !_isInitFromForeground)
            {
                _isInitFromForeground = true;
                ServiceLocatorPodcast.RegisterSingleton<IInAppPurchaseService>(new DroidInAppPurchaseService());
                ServiceLocatorPodcast.RegisterSingleton<ICastService>(new DroidCastService());
                ServiceLocatorPodcast.RegisterSingleton<IIncitationToDonateService>(new IncitationToDonateService());
            }
        }
    }
}
