/*
 * Converts the BackgroundSyncFrequency setting to a background task interval in minutes. Any value
 * not listed, including _6Hours, gives 360.
 */
namespace Podcasts.Services.Background;

public abstract class BackgroundSyncManagementServiceBase
{

    public static uint GetDurationOfBackgroundTask()
    {
        return SettingsService.BackgroundSyncFrequency switch
        {
            BackgroundSyncFrequency._15Minutes => 15,
            BackgroundSyncFrequency._30Minutes => 30,
            BackgroundSyncFrequency._1Hour => 60,
            BackgroundSyncFrequency._2Hours => 120,
            BackgroundSyncFrequency._4Hours => 240,
            BackgroundSyncFrequency._12Hours => 720,
            BackgroundSyncFrequency._24Hours => 1440,
            _ => 360, //_6Hours
        };
    }
}
