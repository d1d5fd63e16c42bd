/*
 * Gives each app service a static property so callers can read it directly, and fills those
 * properties when a service is registered. RegisterSingleton compares the generic type argument T
 * with each service type in turn. It stores the instance in the matching property and then passes
 * it to the base locator's RegisterSingletonInternal. That last call runs whether or not a branch
 * matched, so a type with no property here goes only to the base registration.
 */
using Podcasts.Helpers.TimeZones;
using Podcasts.Services;
using Podcasts.Services.Background;
using Podcasts.Services.InAppPurchase;

namespace Podcasts.Helpers
{
    public sealed class ServiceLocatorPodcast : ServiceLocator
    {

        /// <summary>
        /// Properties with public setters can be replaced directly, which bypasses
        /// RegisterSingleton and the base registration. Properties with private setters change only
        /// through RegisterSingleton.
        /// </summary>
        public static IIncitationToDonateService IncitationToDonateService { get; set; }
        public static IAudioFileAnalyzerService AudioFileAnalyzerService { get; private set; }
        public static IThemeService ThemeService { get; private set; }
        public static IBackgroundSyncManagementService BackgroundSyncManagementService { get; private set; }
        public static IDownloadService DownloadService { get; private set; }
        public static IBackupAndRestoreService BackupAndRestoreService { get; private set; }
        public static IInAppPurchaseService InAppPurchaseService { get; private set; }
        public static IAudioService AudioService { get; private set; }
        public static IAnalyticService AnalyticsService { get; private set; }
        public static IMessageService MessageService { get; set; }
        public static IDateConverterService DateConverterService { get; set; }
        public static SynchronizationService SynchronizationService { get; set; }
        public static IFilesService FilesService { get; set; }

        public static void RegisterSingleton<T>(T implementation)
        {
            // Matching uses the static type argument T, not the runtime type of implementation.
            // RegisterSingleton<SomeConcreteService>(x) matches no interface branch, so callers
            // must name the interface, as in RegisterSingleton<IAudioService>(x).
            // SynchronizationService is the one entry matched by its concrete class. The first
            // match wins.
            if (typeof(T) == typeof(IAnalyticService))
                AnalyticsService = implementation as IAnalyticService;
            else
                if (typeof(T) == typeof(IAudioService))
                AudioService = implementation as IAudioService;
            else
                if (typeof(T) == typeof(IInAppPurchaseService))
                InAppPurchaseService = implementation as IInAppPurchaseService;
            else
                if (typeof(T) == typeof(IMessageService))
                MessageService = implementation as IMessageService;
            else
                if (typeof(T) == typeof(IDateConverterService))
                DateConverterService = implementation as IDateConverterService;
            else
                if (typeof(T) == typeof(SynchronizationService))
                SynchronizationService = implementation as SynchronizationService;
            else
                if (typeof(T) == typeof(IFilesService))
                FilesService = implementation as IFilesService;
            else
                if (typeof(T) == typeof(IBackupAndRestoreService))
                BackupAndRestoreService = implementation as IBackupAndRestoreService;
            else
                if (typeof(T) == typeof(IDownloadService))
                DownloadService = implementation as IDownloadService;
            else
                if (typeof(T) == typeof(IBackgroundSyncManagementService))
                BackgroundSyncManagementService = implementation as IBackgroundSyncManagementService;
            else
                if (typeof(T) == typeof(IThemeService))
                ThemeService = implementation as IThemeService;
            else
                if (typeof(T) == typeof(IAudioFileAnalyzerService))
                AudioFileAnalyzerService = implementation as IAudioFileAnalyzerService;
            else
                if (typeof(T) == typeof(IIncitationToDonateService))
                IncitationToDonateService = implementation as IIncitationToDonateService;

            // Runs for every T, matched or not, so the instance is also handed to the base
            // ServiceLocator.
            RegisterSingletonInternal(implementation);
        }
    }
}
