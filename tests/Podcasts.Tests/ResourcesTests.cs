/*
 * Checks the translation resources. For each listed culture, every string key of Translations
 * needs non-empty invariant text and translated text with the same placeholder set. Genre and
 * changelog resources must also have their texts.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Podcasts.i18n;

namespace Podcasts.Tests;

public class ResourcesTests
{
    [Theory]
    [InlineData("fr")]
    [InlineData("ar")]
    public void EachLanguageTranslatesEveryKeyWithTheSamePlaceholders(string language)
    {
        var culture = new CultureInfo(language);
        // tryParents is false, so a culture without its own resources yields null instead of
        // falling back to the invariant texts.
        var translated = Translations.ResourceManager.GetResourceSet(culture, true, false);
        Assert.NotNull(translated);

        foreach (var key in typeof(Translations).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(string)).Select(p => p.Name))
        {
            var english = Translations.ResourceManager.GetString(key, CultureInfo.InvariantCulture);
            var text = translated.GetString(key);
            Assert.False(string.IsNullOrEmpty(english), key);
            Assert.False(string.IsNullOrEmpty(text), $"{language}: {key}");
            Assert.Equal(Placeholders(english), Placeholders(text));
        }

        // One known key must differ, so a set that only repeats the invariant texts fails.
        Assert.NotEqual(Translations.ResourceManager.GetString(nameof(Translations.Settings_TabTitle), CultureInfo.InvariantCulture), translated.GetString(nameof(Translations.Settings_TabTitle)));
    }

    /// <summary>
    /// Distinct and sorted, so only the set counts: "{1} of {0}" and "{0}-{1}-{0}" both give [{0},
    /// {1}].
    /// </summary>
    static string[] Placeholders(string text) => Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Distinct().Order().ToArray();

    [Fact]
    public void GenresAndChangelogHaveTheirTexts()
    {
        Assert.Equal("Kids & Family", Genres.ResourceManager.GetString("Kids_Family", CultureInfo.InvariantCulture));
        foreach (var version in typeof(i18n.Changelog.Changelog).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(string)))
        {
            // Each static string property of the changelog class is read and must hold text, named
            // in the failure message.
            Assert.False(string.IsNullOrEmpty((string)version.GetValue(null)), version.Name);
        }
    }
}
