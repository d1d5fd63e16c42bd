/*
 * SQLite row mapping an episode's unique Guid to its podcast and local file path.
 */
using System;
using SQLite;

namespace Podcasts.Domain
{
    public class DownloadedItem
    {
        [PrimaryKey]
        public string Guid { get; set; }
        [Indexed]
        public string PodcastId { get; set; }
        public string LocalPath { get; set; }
    }
}
