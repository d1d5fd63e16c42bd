/*
 * Checks rules of app code without driving the UI: the settings' defaults, how SettingsService
 * writes changed values to preferences.json, and the outputs of several value converters.
 */
using System.Globalization;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Podcasts.Infra;
using Podcasts.Infra.Converters;
using Podcasts.Models;
using Podcasts.Services;

namespace Podcasts.Tests;

public class RulesTests
{
    [Fact]
    public void SettingsHaveTheirDefaultsAndAreKeptUnderTheirName()
    {
        TestData.EnsureDatabase();
        Assert.Equal(1f, SettingsService.PlayingSpeed);
        Assert.Equal(StreamingModes.Mobile_Wifi_DownloadedItems, SettingsService.AllowedStreamingMode);

        SettingsService.SelectedStartPage = StartPage.Discover;
        SettingsService.VolumeIncreaseMultiplicationFactor = 2.25f;
        try
        {
            var saved = File.ReadAllText(Path.Combine(TestData.Folder, "preferences.json"));
            // Values are saved as strings: the enum as its number "2" and the float as "2.25".
            Assert.Contains("\"SelectedStartPage\":\"2\"", saved);
            Assert.Contains("\"VolumeIncreaseMultiplicationFactor\":\"2.25\"", saved);
            Assert.Equal(StartPage.Discover, SettingsService.SelectedStartPage);
        }
        finally
        {
            // Resets the two settings in finally so a failed assertion does not leave them changed
            // for other tests.
            SettingsService.SelectedStartPage = StartPage.PodcastsList;
            SettingsService.VolumeIncreaseMultiplicationFactor = 1f;
        }
    }

    [Fact]
    public void ConvertersFollowTheirRules()
    {
        object Convert(IValueConverter converter, object value) => converter.Convert(value, typeof(object), null, CultureInfo.InvariantCulture);

        var higherThanTwo = new IsHigherThanXVisibleConverter { HowMuch = 2 };
        // Strictly greater than HowMuch: 2 gives false, 3 true, null false.
        Assert.Equal([false, true, false], new object[] { 2, 3, null }.Select(v => Convert(higherThanTwo, v)));
        // 50 becomes 0.5, a fraction of 100.
        Assert.Equal(0.5d, Convert(new ProgressToDoubleConverter(), 50));
        Assert.Equal([true, false], new object[] { "x", null }.Select(v => Convert(new IsNotNullConverter(), v)));
        Assert.Equal("\uf04c", Convert(new PlayingStatusConverter(), PlayingState.Playing));
        Assert.Equal("\uf04b", Convert(new PlayingStatusConverter(), PlayingState.Paused));
        Assert.Equal(FontAttributes.Bold, Convert(new BufferingReasonLevelToFontAttributeConverter(), BufferingReasonLevel.Important));
    }
}
