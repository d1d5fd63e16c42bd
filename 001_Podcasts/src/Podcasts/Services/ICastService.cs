/*
 * Remote playback contract: play, pause, seek, stop and volume steps on a connected device named
 * by ConnectedDeviceName, with IsSupported and NotSupported covering devices that cannot cast.
 */
using System.Threading.Tasks;
using System.ComponentModel;

namespace Podcasts.Services
{
    public interface ICastService : INotifyPropertyChanged
    {
        bool IsSupported { get; }
        Task PlayAsync();
        Task PauseAsync();
        Task SeekToAsync(int where);

        string ConnectedDeviceName { get; }
        Task StopCastingAsync();
        
        Task StopAsync();

        Task RefreshAsync();

        void NotSupported();

        Task<bool> VolumeUpAsync();

        Task<bool> VolumeDownAsync();
    }
}
