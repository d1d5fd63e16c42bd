/*
 * Configures the MAUI app for Android. A shared extension registers the community toolkit, its
 * markup helpers, App as the app type and two fonts. CreateMauiApp first prepares data access and
 * setup, then builds the app, mapping three custom controls to Android compatibility renderers.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Markup;
using Microsoft.Extensions.Logging;
using Plugin.InAppBilling;
using Podcasts.DataAccess.Infra;
using Podcasts.Droid;
using Xamarin.Android.Net;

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
				// The second argument is the alias controls use as their font family.
				fonts.AddFont("FontAwesome.otf", "FontAwesome");
                fonts.AddFont("PodcastTrackerFont.otf", "PodcastTrackerFont");
            });

		return builder;
	}
}

public static class MauiProgram
{
	/// <summary>
	/// Builds the app when Android creates it: the database and the network first, then the platform services that
	/// App's constructor already uses
	/// </summary>
	public static MauiApp CreateMauiApp()
	{
		// Data files live in the app data directory; the lambda makes a new AndroidClientHandler
		// each time an HTTP handler is requested.
		StandardQueryBase.SetAppValues(FileSystem.AppDataDirectory, () => new AndroidClientHandler());
		Setup.Init(fromBackground: true);

		return MauiApp.CreateBuilder()
			.UseSharedMauiApp()
			.ConfigureMauiHandlers(handlers => handlers
				.AddCompatibilityRenderer(typeof(Controls.PickerExtended), typeof(Droid.Renderers.PickerExtendedRenderer))
				.AddCompatibilityRenderer(typeof(Controls.AdControl), typeof(Droid.Renderers.PodcastAdDroidRenderer))
				.AddCompatibilityRenderer(typeof(Controls.CastButton), typeof(Droid.Renderers.CastButtonDroidRenderer)))
			.Build();
	}
}
