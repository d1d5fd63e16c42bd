namespace Podcasts.Helpers
{
    /// <summary>
    /// Tells the linker to keep the members of a type that only reflection uses
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
    }
}
