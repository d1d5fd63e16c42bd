/*
 * Carries a playback failure as a shared ErrorType plus free-text technical detail. The enum maps
 * the error names used by Android players onto those shared categories.
 */
using System;
namespace Podcasts.Services
{
    public class ErrorForPlaying
    {
        public ErrorType Type { get; set; }
        public string TechnicalReason { get; set; }
    }

    public enum ErrorType
    {
        NetworkErrorOrOffline,
        Malformed,
        NotValidForProgressivePlayback,
        ServerDied,
        TimedOut,
        Unknown,
        Unsupported,
        CannotGetAudioFocus,
        MediaUnreadableError,
        AudioLogicError,
        AudioManagerUnable,

        // Other names of the same errors, used by the Android players (not stored)
        AudioFocusDenied = CannotGetAudioFocus,
        /// <summary>
        /// Each alias shares its target's numeric value, so MediaFormatError and
        /// MEDIA_ERROR_MALFORMED compare equal to Malformed, and converting a value back to its
        /// name cannot tell the aliases apart.
        /// </summary>
        MediaFormatError = Malformed,
        MediaTimeoutError = TimedOut,
        UnclassifiableError = Unknown,
        MEDIA_ERROR_NOT_VALID = NotValidForProgressivePlayback,
        MEDIA_ERROR_UNKNOWN = Unknown,
        MEDIA_ERROR_MALFORMED = Malformed,
        MEDIA_ERROR_TIMED_OUT = TimedOut,
        MEDIA_ERROR_UNSUPPORTED = Unsupported,
        /// <summary>
        /// The IO error is mapped to MediaUnreadableError, not to NetworkErrorOrOffline.
        /// </summary>
        MEDIA_ERROR_IO = MediaUnreadableError,
        MEDIA_ERROR_SERVER_DIED = ServerDied,
    }
}
