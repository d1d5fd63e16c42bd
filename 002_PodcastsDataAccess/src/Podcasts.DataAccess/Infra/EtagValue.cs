/*
 * SQLite row pairing a cache key, the primary key Id, with its ETag.
 */
using SQLite;

namespace Podcasts.DataAccess.Infra
{
    public class EtagValue
    {
        public string Etag { get; set; }
        [PrimaryKey, Indexed]
        public string Id { get; set; }
    }
}
