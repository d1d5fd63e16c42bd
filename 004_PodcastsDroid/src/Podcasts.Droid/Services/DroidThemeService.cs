/*
 * Reports the device's light or dark mode from the night-mode bits of the application's current
 * configuration. It returns Dark or Light when those bits say so, and Unspecified when the
 * configuration is missing, the mode is undefined or reading it throws; a thrown exception is
 * logged.
 */
using System;
using Java.Lang;
using Podcasts.Services;
using Application = Android.App.Application;
using OSAppTheme = Microsoft.Maui.ApplicationModel.AppTheme;

namespace Podcasts.Droid.Services
{
    public class DroidThemeService : IThemeService
    {
        public OSAppTheme CurrentOsTheme
        {
            get
            {
                try
                {
                    if ((int)Android.OS.Build.VERSION.SdkInt >= 8)
                    {
                        if (Application.Context.Resources?.Configuration == null)
                        {
                            return OSAppTheme.Unspecified;
                        }
                        // Masking keeps only the night bits; any value other than yes or no falls
                        // through to Unspecified.
                        var nightModeFlags = Application.Context.Resources.Configuration.UiMode & Android.Content.Res.UiMode.NightMask;
                        switch (nightModeFlags)
                        {
                            case Android.Content.Res.UiMode.NightYes:
                                return OSAppTheme.Dark;

                            case Android.Content.Res.UiMode.NightNo:
                                return OSAppTheme.Light;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(DroidThemeService), nameof(CurrentOsTheme));
                }

                return OSAppTheme.Unspecified;
            }
        }
    }
}
