// Stand-in for Microsoft.Maui.Controls.PlatformConfiguration.Android / iOS (no rendering): the platforms that On<T>() names.

namespace Microsoft.Maui.Controls.PlatformConfiguration;

public sealed class Android : IConfigPlatform { }

public sealed class iOS : IConfigPlatform { }
