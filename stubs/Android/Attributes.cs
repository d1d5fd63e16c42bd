// Stand-in for Mono.Android's manifest attributes (Android.App and Android.Content): on Android they generate
// AndroidManifest.xml; here the host reads them by reflection ([Application], [Activity(MainLauncher)], [Service],
// [BroadcastReceiver] + [IntentFilter]) to create and reach the app's components.
namespace Android.App
{
    /// <summary>
    /// This stub has no properties, while Mono.Android's ApplicationAttribute also takes Label,
    /// Icon, Theme and others.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Label { get; set; }
        public string? Icon { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
        public string? Name { get; set; }
        public string? Permission { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;
        public string[] Actions { get; }
        public string[]? Categories { get; set; }
        public string? DataScheme { get; set; }
        public string[]? DataSchemes { get; set; }
        public string? DataHost { get; set; }
        public string? DataPathPrefix { get; set; }
        public string[]? DataPathPatterns { get; set; }
        public string[]? DataMimeTypes { get; set; }
        public bool AutoVerify { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name) => Name = name;
        public string Name { get; }
        public string? Resource { get; set; }
        public string? Value { get; set; }
    }
}

namespace Android.Content
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Exported { get; set; }
        public string? Name { get; set; }
        public string? Process { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentProviderAttribute : Attribute
    {
        public ContentProviderAttribute(string[] authorities) => Authorities = authorities;
        public string[] Authorities { get; }
        public bool Exported { get; set; }
        public bool Enabled { get; set; }
        public bool GrantUriPermissions { get; set; }
    }
}
