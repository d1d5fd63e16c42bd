/*
 * Resolves the app theme and pushes the matching colors into the application resource dictionary.
 * The choice is stored as an int preference "SelectedTheme", defaulting to Light when absent.
 * FollowOsTheme is turned into Dark or Light from ThemeService. The resolved theme is cached until
 * RefreshSelectedTheme clears it. Saving a new choice clears the cache, raises ThemeChanged and
 * then rewrites the resources, so views bound to those keys pick up the new colors.
 */
using Microsoft.Maui.ApplicationModel;
using Podcasts.Helpers;
using Podcasts.Services;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace Podcasts.Infra;

public static class ThemeHelper
{
    //ForegroundColor
    public static Color ForegroundColor
    {
        // Any resolved theme other than Dark gets the light-theme color.
        get
        {
            if (SelectedTheme == AvailableTheme.Dark)
            {
                return ForegroundColor_DarkTheme;
            }
            else
            {
                return ForegroundColor_LightTheme;
            }
        }
    }


    /// <summary>
    /// Raised only from RefreshSelectedTheme, before the resources are rewritten.
    /// </summary>
    public static event EventHandler<EventArgs>? ThemeChanged;
    static void RaiseThemeChanged()
    {
        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Null means the theme has to be recomputed on the next read of SelectedTheme.
    /// </summary>
    static AvailableTheme? _SelectedThemeCache = null;

    public static AvailableTheme SavedSelectedTheme
    {
        get
        {
            // Returns the raw stored choice, which can be FollowOsTheme, unlike SelectedTheme.
            return (AvailableTheme)Preferences.Default.Get<int>("SelectedTheme", (int)AvailableTheme.Light);
        }
        set
        {
            Preferences.Default.Set("SelectedTheme", (int)value);

            // Without this the cache would keep returning the previous theme.
            RefreshSelectedTheme();
        }
    }

    /// <summary>
    /// Also callable on its own, e.g. to pick up a changed OS theme while FollowOsTheme is saved.
    /// </summary>
    public static void RefreshSelectedTheme()
    {
        // Cleared first so ThemeChanged handlers and UpdateTheme both read the freshly computed
        // theme; handlers still see the old resource values, since UpdateTheme runs after them.
        _SelectedThemeCache = null;
        RaiseThemeChanged();
        UpdateTheme();
    }

    public static AvailableTheme SelectedTheme
    {
        get
        {
            if (_SelectedThemeCache != null)
                return _SelectedThemeCache.Value;

            // Computed once and stored; later reads return the cached value until the next
            // refresh.
            var value = ComputeSelectedTheme();
            _SelectedThemeCache = value;
            return value;
        }
    }

    public static AvailableTheme ComputeSelectedTheme()
    {
        var savedTheme = (AvailableTheme)Preferences.Default.Get<int>("SelectedTheme", (int)AvailableTheme.Light);

        // An explicit Light or Dark choice is returned as stored.
        if (savedTheme != AvailableTheme.FollowOsTheme)
        {
            return savedTheme;
        }

        //the theme is follow os theme, so we return according to the os theme
        var osSavedTheme = ServiceLocatorPodcast.ThemeService.CurrentOsTheme;
        // Only an OS theme of Dark gives Dark; Light and Unspecified both give Light.
        if (osSavedTheme == AppTheme.Dark)
        {
            return AvailableTheme.Dark;
        }
        else
        {
            return AvailableTheme.Light;
        }
    }

    /// <summary>
    /// Integer components are 0–255, e.g. (126, 49, 208) is purple.
    /// </summary>
    public static Color? MainColor { get; } = new Color(126, 49, 208);

    public static Color? BackgroundColor_LightTheme { get; } = new Color(250, 250, 250);
    public static Color? ForegroundColor_LightTheme { get; } = Colors.Black;

    /// <summary>
    /// With a float alpha the float constructor is chosen, so components are 0–1: black at 40%
    /// opacity.
    /// </summary>
    public static Color? ForegroundGrayColor { get; } = new Color(0, 0, 0, 0.4f);
    
    
    static Color? BackgroundDarkerGreyColor { get; } = new Color(237, 237, 237);
    static Color? GenreButtonBackgroundColor { get; } = new Color(237, 237, 237);
    static Color? MoreActionItemButtonBackgroundColor { get; } = Colors.Silver;



    static Color? MainColor_DarkTheme { get; } = new Color(165, 60, 255);



    static Color? AppShellColor { get; } = new Color(165, 60, 255);



    public static Color? BackgroundColor_DarkTheme { get; } = new Color(0, 0, 0);

    public static Color? ForegroundColor_DarkTheme { get; } = Colors.White;

    /// <summary>
    /// Float components: white at 40% opacity.
    /// </summary>
    public static Color? ForegroundGrayColor_DarkTheme { get; } = new Color(1f, 1f, 1f, 0.4f);


    private static Color? BackgroundDarkerGreyColor_DarkTheme { get; } = new Color(170, 170, 170);

    private static Color? GenreButtonBackgroundColor_DarkTheme { get; } = new Color(49, 49, 49);


    private static Color? MoreActionItemButtonBackgroundColor_DarkTheme { get; } = new Color(34, 34, 34);






    /// <summary>
    /// Application.Current must exist before this runs. Theme-independent resources are written
    /// first, then one branch writes the same ten theme keys, so switching themes replaces every
    /// theme-dependent value.
    /// </summary>
    public static void UpdateTheme()
    {
        Application.Current.Resources["MainColorLight"] = new Color(191, 117, 254);
        Application.Current.Resources["SecondaryColor"] = new Color(255, 167, 24);
        Application.Current.Resources["AppShellColor"] = AppShellColor;
        Application.Current.Resources["TertiaryColor"] = Colors.Gray;
        Application.Current.Resources["ExplicitRedColor"] = Colors.Red;
        Application.Current.Resources["DownloadColor"] = Colors.Green;
        // Stored as a double so it fits properties typed as double.
        Application.Current.Resources["DefaultCornerRadius"] = 8d;
        // The string converts implicitly to a file-based ImageSource.
        Application.Current.Resources["DefaultEpisodeImageSmall"] = (ImageSource)"podcast_ghost_06.png";
        Application.Current.Resources["Episode_Origin"] = (ImageSource)"outline_playlist_add_black_24.png";
        Application.Current.Resources["Episode_History"] = (ImageSource)"outline_calendar_today_black_24.png";
        

        if (SelectedTheme == AvailableTheme.Dark)
        {
            // The light-grey key receives the plain background color here and in the light branch.
            Application.Current.Resources["BackgroundLightGreyColor"] = BackgroundColor_DarkTheme;
            Application.Current.Resources["ForegroundColor"] = ForegroundColor_DarkTheme;
            Application.Current.Resources["ForegroundGrayColor"] = ForegroundGrayColor_DarkTheme;
            Application.Current.Resources["BackgroundDarkerGreyColor"] = BackgroundDarkerGreyColor_DarkTheme;
            Application.Current.Resources["GenreButtonBackgroundColor"] = GenreButtonBackgroundColor_DarkTheme;
            Application.Current.Resources["MoreActionItemButtonBackgroundColor"] = MoreActionItemButtonBackgroundColor_DarkTheme;


            Application.Current.Resources["MainColor"] = MainColor_DarkTheme;
            Application.Current.Resources["PrimaryColor"] = MainColor_DarkTheme;
            Application.Current.Resources["TextColor"] = ForegroundColor_DarkTheme;
            Application.Current.Resources["BackgroundColor"] = BackgroundColor_DarkTheme;


        }
        else
        {
            Application.Current.Resources["BackgroundLightGreyColor"] = BackgroundColor_LightTheme;
            Application.Current.Resources["ForegroundColor"] = ForegroundColor_LightTheme;
            Application.Current.Resources["ForegroundGrayColor"] = ForegroundGrayColor;
            Application.Current.Resources["BackgroundDarkerGreyColor"] = BackgroundDarkerGreyColor;

            Application.Current.Resources["MainColor"] = MainColor;
            Application.Current.Resources["PrimaryColor"] = MainColor;
            Application.Current.Resources["TextColor"] = ForegroundColor_LightTheme;
            Application.Current.Resources["BackgroundColor"] = BackgroundColor_LightTheme;

            Application.Current.Resources["GenreButtonBackgroundColor"] = GenreButtonBackgroundColor;
            Application.Current.Resources["MoreActionItemButtonBackgroundColor"] = MoreActionItemButtonBackgroundColor;

        }
    }


}
