// Stand-in for Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page (no rendering): SetUseSafeArea has no effect here.

namespace Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific;

public static class Page
{
    public static IPlatformElementConfiguration<iOS, Controls.Page> SetUseSafeArea(
        this IPlatformElementConfiguration<iOS, Controls.Page> config, bool value) => config;
}
