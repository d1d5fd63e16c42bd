namespace Podcasts.Domain.Enums
{
    public enum ListenedOrigin
    {
        Unknown,
        /// <summary>
        /// Explicit user set as listened episode
        /// </summary>
        User,
        /// <summary>
        /// Played through the player.
        /// </summary>
        Player,
        /// <summary>
        /// User skip episode manually.
        /// </summary>
        Skip
    }
}
