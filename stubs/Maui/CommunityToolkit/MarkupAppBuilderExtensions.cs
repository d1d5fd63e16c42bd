// Stand-in for CommunityToolkit.Maui.Markup (no rendering): UseMauiCommunityToolkitMarkup has nothing to set up here.
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui.Markup;

public static class AppBuilderExtensions
{
    public static MauiAppBuilder UseMauiCommunityToolkitMarkup(this MauiAppBuilder builder) => builder;
}
