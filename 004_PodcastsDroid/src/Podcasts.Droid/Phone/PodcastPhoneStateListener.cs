/*
 * Pauses the app's audio when a call rings or is answered, if it is playing or buffering. IsOnCall
 * becomes true for those states and false for idle or any other state, and the base handler always
 * runs afterward.
 */
using Android.Telephony;

using Podcasts.Helpers;
using Podcasts.Services;

namespace Podcasts.Droid
{
    internal class PodcastPhoneStateListener : PhoneStateListener
    {
        private static bool IsOnCall { get; set; }
        public override void OnCallStateChanged([Android.Runtime.GeneratedEnum] CallState state, string phoneNumber)
        {
            if (state == CallState.Ringing || state == CallState.Offhook)
            {
                IsOnCall = true;
                var targetService = ServiceLocatorPodcast.AudioService;
                if (targetService.PlayingStatus == PlayingState.Playing ||
                    targetService.PlayingStatus == PlayingState.Buffering)
                {
                    targetService.Pause();
                }
            }
            else if (state == CallState.Idle)
            {
                IsOnCall = false;
            }
            else
            {
                IsOnCall = false;
            }
            base.OnCallStateChanged(state, phoneNumber);
        }
    }
}
