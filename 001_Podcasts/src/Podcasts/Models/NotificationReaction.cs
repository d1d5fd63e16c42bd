namespace Podcasts.Models
{
    public enum NotificationReaction
    {
        Pause,
        Duck,
        // Other name of the same choice (the value is stored in the settings): pause when another sound asks for the focus, resume when it gives it back
        SilentUntilGainAgain = Pause,
    }
}
