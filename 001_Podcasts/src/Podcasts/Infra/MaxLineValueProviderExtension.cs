/*
 * Markup extension that returns the line limit for episode descriptions from SettingsService each
 * time XAML asks for a value.
 */
using Podcasts.Services;

namespace Podcasts.Infra;

[ContentProperty("MaxLines")]
public class MaxLineValueProviderExtension : IMarkupExtension
{
   public MaxLineValueProviderExtension()
   {
   }

   public object ProvideValue(IServiceProvider serviceProvider)
    {
        return SettingsService.MaxLineForPodcastEpisodeDescriptions;
    }
}
