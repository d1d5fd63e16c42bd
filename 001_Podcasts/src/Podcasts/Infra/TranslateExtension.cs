/*
 * Markup extension that looks up its Text as a resource key in Translations for the current UI
 * culture.
 */
using Microsoft.Maui.Controls;
using Podcasts.i18n;
using System.Globalization;

namespace Podcasts.Infra;

[AcceptEmptyServiceProvider]
[ContentProperty(nameof(Text))]
public class TranslateExtension : IMarkupExtension
{
    public TranslateExtension()
    {
    }

    public string Text { get; set; }

    public object ProvideValue(IServiceProvider serviceProvider)
    {
        // A missing key yields an empty string rather than a failed lookup.
        if (Text == null)
        {
            return string.Empty;
        }
        var translation = Translations.ResourceManager.GetString(Text, CultureInfo.CurrentUICulture);
        // When no translation exists, the key itself is shown, so untranslated text stays visible.
        if (translation == null)
        {
            translation = Text;
        }

        return translation;
    }
}
