/*
 * Holds a language code and country read from the short JSON keys "c" and "l", and joins them into
 * a display label.
 */
using Newtonsoft.Json;
using Podcasts.Helpers;

namespace Podcasts.Pages
{
    [Preserve(AllMembers=true)]
    public class AvailableLanguage
    {
        [JsonProperty("c")]
        public string Code { get; set; }
        public string Label => Code + " - " + Country;

        [JsonProperty("l")]
        public string Country { get; set; }
    }
}
