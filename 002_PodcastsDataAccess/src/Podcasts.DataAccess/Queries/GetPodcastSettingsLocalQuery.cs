/*
 * Loads one podcast's stored settings from the local database by id, returning freshly built
 * defaults (newest episodes first) when no row matches.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using Podcasts.Domain.Enums;
using System.Linq;
using System.Threading.Tasks;

namespace Podcasts.DataAccess
{
    public class GetPodcastSettingsLocalQuery : LocalQuery<PodcastSettings>
    {
        private readonly string _podcastId;

        /// <summary>
        /// Embeds the podcast id so queries for different podcasts produce distinct target strings.
        /// </summary>
        protected override string TargetUri => $"GetPodcastSettingsLocalQuery_{_podcastId}";

        public GetPodcastSettingsLocalQuery(string podcastId)
        {
            _podcastId = podcastId;
        }

        protected override async Task<PodcastSettings> ExecuteLocalAsync()
        {
            var settings = await DbConnectionAsync.Table<PodcastSettings>().FirstOrDefaultAsync(p => p.Id == _podcastId).ConfigureAwait(false);
            // Defaults are not saved here, so each call rebuilds them until a row with this id
            // exists.
            if (null == settings)
            {
                return GenerateDefaultSettings(_podcastId);
            }

            return settings;
        }

        public static PodcastSettings GenerateDefaultSettings(string podcastId)
        {
            return new PodcastSettings()
            {
                SortChoice = EpisodesSortChoice.DateDsc,
                Id = podcastId
            };
        }
    }
}
