/*
 * Pauses podcast playback when the phone starts ringing or a call is answered, by reacting to
 * Android call-state changes. A static flag records whether a call is in progress: it is set on
 * ringing or off-hook and cleared on idle or any other state. Playback is not resumed here when
 * the call ends.
 */
using Android.Telephony;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Java.Interop;
using Podcasts.Helpers;
using Podcasts.Services;

namespace Podcasts.Droid
{
    class PodcastTelephonyCallback : TelephonyCallback, TelephonyCallback.ICallStateListener
    {
        /// <summary>
        /// Static, so every instance of this callback shares the one value.
        /// </summary>
        static bool IsOnCall
        {
            get;
            set;
        }

        public void OnCallStateChanged(int state)
        {
            //CallState.Idle - 0
            //CallState.Offhook - 2
            //CallState.Ringing - 1

            switch (state)
            {
                case (int)CallState.Ringing:
                case (int)CallState.Offhook:
                    IsOnCall = true;

                    var audioService = ServiceLocatorPodcast.AudioService;
                    // Pause is only called while audio is playing or loading, so a stopped or
                    // already paused player gets no extra call.
                    if (audioService.PlayingStatus == PlayingState.Playing || audioService.PlayingStatus == PlayingState.Loading)
                        audioService.Pause();
                    break;
                
                case (int)CallState.Idle:
                    IsOnCall = false;
                    break;

                // Any unrecognised state value is treated like idle.
                default:
                    IsOnCall = false;
                    break;
            }
        }
    }
}
