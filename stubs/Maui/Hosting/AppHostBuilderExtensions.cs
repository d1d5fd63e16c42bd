// Stand-in for Microsoft.Maui.Controls.Hosting.AppHostBuilderExtensions (no rendering): UseMauiApp<TApp>() names the
// application the host creates.
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui.Controls.Hosting;

public static class AppHostBuilderExtensions
{
    public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder) where TApp : Application, new()
    {
        // Only stores a factory; MAUI itself registers TApp with the builder's services.
        builder.CreateApplication = () => new TApp();
        return builder;
    }
}
