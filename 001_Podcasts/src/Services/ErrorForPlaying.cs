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
        CannotGetAudioFocus
    }
}
