// Stand-in for Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific (no rendering): the TabbedPage settings the app
// makes (toolbar placement, swipe paging) have no effect without Android.

namespace Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific;

public enum ToolbarPlacement { Default, Top, Bottom }

// Holds the Android TabbedPage settings; not named TabbedPage so that `using ...AndroidSpecific;` with
// `class X : TabbedPage` stays unambiguous.
public static class TabbedPageSettings
{
    public static IPlatformElementConfiguration<Android, Controls.TabbedPage> SetToolbarPlacement(
        this IPlatformElementConfiguration<Android, Controls.TabbedPage> config, ToolbarPlacement value) => config;

    public static IPlatformElementConfiguration<Android, Controls.TabbedPage> SetIsSwipePagingEnabled(
        this IPlatformElementConfiguration<Android, Controls.TabbedPage> config, bool value) => config;
}
