using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Markup;
using Microsoft.Extensions.Logging;
using Plugin.InAppBilling;

namespace Podcasts;

public static class MauiProgramExtensions
{
	public static MauiAppBuilder UseSharedMauiApp(this MauiAppBuilder builder)
	{
		builder.UseMauiCommunityToolkit()
            .UseMauiCommunityToolkitMarkup()
			.UseMauiApp<App>()
			.ConfigureFonts(fonts =>
			{
				fonts.AddFont("FontAwesome.otf", "FontAwesome");
                fonts.AddFont("PodcastTrackerFont.otf", "PodcastTrackerFont");
            });

		return builder;
	}
}
