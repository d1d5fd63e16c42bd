/*
 * Reports the operating system's current theme as a MAUI AppTheme value.
 */
using Microsoft.Maui.ApplicationModel;


namespace Podcasts.Services
{
    public interface IThemeService
    {
        AppTheme CurrentOsTheme { get; }
    }
}
