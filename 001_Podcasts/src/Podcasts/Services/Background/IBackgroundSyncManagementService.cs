/*
 * Declares the background sync interval choices and one async call that either starts or disables
 * background sync.
 */
using System.Threading.Tasks;

namespace Podcasts.Services.Background
{
    /// <summary>
    /// Members are not in interval order: _24Hours has value 0 and _6Hours, the last member, has
    /// value 7.
    /// </summary>
    public enum BackgroundSyncFrequency
    {
        _24Hours,
        _15Minutes,
        _30Minutes,
        _1Hour,
        _2Hours,
        _4Hours,
        _12Hours,
        _6Hours
    }

    public interface IBackgroundSyncManagementService
    {
        Task StartOrDisableAsync();
    }
}
