/*
 * Describes an Android media player used by DroidAudioService. State is read through
 * Task-returning properties, and setup, playback and seeking are mostly asynchronous. SetListeners
 * connects the player's events to the service and an event manager, and NativeInstance exposes the
 * underlying object.
 */
using System;
using System.Threading.Tasks;

namespace Podcasts.Droid.Services.Audio
{
    internal interface IMediaPlayer : IDisposable
    {
        Task<int> CurrentPosition { get; }
        Task<bool> IsPlaying { get; }
        Task<int> AudioSessionId { get; }
        Task<int> Duration { get; }

        Object NativeInstance { get; }

        void SetListeners(DroidAudioService target, IMediaPlayerEventManager eventManager);
        Task StartAsync();
        void Release();
        void Pause();
        Task SetWakeModeAsync();
        Task SetDataSourceAsync(string mediaUrl);
        Task PrepareAsync();
        /// <summary>
        /// The position is given in milliseconds.
        /// </summary>
        Task SeekToAsync(int posInMsSec);
        Task SetSpeedAsync(float playingSpeed);
    }
}
