/*
 * Callbacks through which a media player reports errors, completion and finished seeks, plus an
 * asynchronous seek on a given player whose position is given in seconds.
 */
using System.Threading.Tasks;
using Podcasts.Droid.Services.Audio;
using Podcasts.Services;

namespace Podcasts.Droid.Services
{
    interface IMediaPlayerEventManager
    {
        void OnErrorAction(ErrorType error);
        void OnCompletion();
        void OnSeekCompleted();
        Task SeekAsync(IMediaPlayer mediaPlayer, int posInSec);
    }
}
