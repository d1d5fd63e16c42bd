// Stand-in for Microsoft.Maui.Hosting (MauiApp, MauiAppBuilder, ConfigureFonts/IFontCollection; no rendering): the builder
// records the application type and the fonts; the host (Microsoft.Maui.StandIn.StandInHost) creates the application
// from the built MauiApp.
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.Hosting;

public interface IFontCollection
{
    IFontCollection AddFont(string filename, string? alias = null);
}

public sealed class MauiAppBuilder : IFontCollection
{
    internal MauiAppBuilder() { }

    internal Func<Application>? CreateApplication { get; set; }
    internal List<(string File, string? Alias)> Fonts { get; } = new();

    IFontCollection IFontCollection.AddFont(string filename, string? alias)
    {
        Fonts.Add((filename, alias));
        return this;
    }

    public MauiApp Build() => new(CreateApplication ?? throw new InvalidOperationException("UseMauiApp<TApp>() was not called."));
}

public sealed class MauiApp
{
    internal MauiApp(Func<Application> createApplication) => CreateApplication = createApplication;

    internal Func<Application> CreateApplication { get; }

    /// <summary>
    /// Unlike MAUI, this stub takes no useDefaults argument and registers no default services.
    /// </summary>
    public static MauiAppBuilder CreateBuilder() => new();
}

public static class FontsMauiAppBuilderExtensions
{
    public static MauiAppBuilder ConfigureFonts(this MauiAppBuilder builder, Action<IFontCollection> configureDelegate)
    {
        configureDelegate(builder);
        return builder;
    }
}
