// Stand-in for CommunityToolkit.Maui.AppBuilderExtensions (no rendering): the toolkit has nothing to set up here.
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
}
