/*
 * Exports and imports either a full backup or an OPML subscription list. ReadOpml parses OPML text
 * into Podcast objects synchronously.
 */
using Podcasts.Domain;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Podcasts.Services
{
    public interface IBackupAndRestoreService
    {
        Task ExportFullBackupAsync();

        Task ExportOpmlAsync();

		List<Podcast> ReadOpml(string input);
		Task ImportOpmlBackupAsync();
        Task ImportFullBackupAsync();
    }
}
