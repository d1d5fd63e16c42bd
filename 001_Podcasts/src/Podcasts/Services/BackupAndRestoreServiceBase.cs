using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Podcasts.DataAccess;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using Podcasts.Helpers;
using Podcasts.i18n;
using SQLite;

namespace Podcasts.Services
{
    /// <summary>
    /// Export of the library as OPML and of all the data as a full backup (.ptbackup: the SQLite database, gzipped), both
    /// written to a temporary file and shared; reading of OPML files. Picking a file to import and sharing are the
    /// platform's (DroidBackupAndRestoreService); the imports themselves are App.ImportFullOpmlAsync / ImportFullBackupAsync.
    /// </summary>
    public abstract class BackupAndRestoreServiceBase : IBackupAndRestoreService
    {
        public const string OpmlFileExtension = ".opml";
        public const string FullBackupFileExtension = ".ptbackup";
        public const string OpmlMimeType = "text/x-opml";
        public const string FullBackupMimeType = "application/octet-stream";

        /// <summary>
        /// Offers the file to the other apps (mail, drive...)
        /// </summary>
        protected abstract void ShareFile(string title, string completeFileName, string mimeType = "*/*");

        /// <summary>
        /// Lets the user pick an OPML file, which then goes to App.ImportFullOpmlAsync
        /// </summary>
        public abstract Task ImportOpmlBackupAsync();

        /// <summary>
        /// Lets the user pick a .ptbackup file, which then goes to App.ImportFullBackupAsync
        /// </summary>
        public abstract Task ImportFullBackupAsync();

        #region OPML

        public async Task ExportOpmlAsync()
        {
            try
            {
                ServiceLocatorPodcast.AnalyticsService?.TrackAction("backupAndRestore", "exportOpml");
                var podcasts = await new GetAllPodcastLocalQuery().ExecuteAsync();
                var opml = WriteOpml(podcasts);

                var filesService = ServiceLocatorPodcast.FilesService;
                var fileName = GetExportFileName(OpmlFileExtension);
                using (var stream = await filesService.OpenTempFileAsync(fileName))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    await writer.WriteAsync(opml);
                }

                ShareFile(Translations.Export_Opml, filesService.GetLocalPathForTempFileName(fileName), OpmlMimeType);
            }
            catch (Exception ex)
            {
                ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(BackupAndRestoreServiceBase), nameof(ExportOpmlAsync));
                await ErrorManagementService.DisplayErrorAsync(ex, false);
            }
        }

        /// <summary>
        /// An OPML 2.0 document with one rss outline (title, feed, web site) per podcast, sorted by title
        /// </summary>
        public string WriteOpml(IEnumerable<Podcast> podcasts)
        {
            var body = new XElement("body");
            foreach (var podcast in podcasts
                         .Where(p => !string.IsNullOrWhiteSpace(p?.FeedUrl))
                         .OrderBy(p => p.Title ?? p.FeedUrl, StringComparer.CurrentCultureIgnoreCase))
            {
                var title = string.IsNullOrWhiteSpace(podcast.Title) ? podcast.FeedUrl : podcast.Title;
                var outline = new XElement("outline",
                    new XAttribute("type", "rss"),
                    new XAttribute("text", title),
                    new XAttribute("title", title),
                    new XAttribute("xmlUrl", podcast.FeedUrl));
                if (!string.IsNullOrWhiteSpace(podcast.Uri))
                {
                    outline.Add(new XAttribute("htmlUrl", podcast.Uri));
                }

                body.Add(outline);
            }

            var document = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement("opml",
                    new XAttribute("version", "2.0"),
                    new XElement("head",
                        new XElement("title", "Podcasts Tracker"),
                        new XElement("dateCreated", DateTimeOffset.UtcNow.ToString("r", CultureInfo.InvariantCulture))),
                    body));

            var builder = new StringBuilder();
            using (var writer = new Utf8StringWriter(builder))
            {
                document.Save(writer);
            }

            return builder.ToString();
        }

        /// <summary>
        /// The podcasts (feed url, title, web site, description) of the outlines of an OPML file that have a feed,
        /// once each, in the file's order
        /// </summary>
        public List<Podcast> ReadOpml(string input)
        {
            var result = new List<Podcast>();
            if (string.IsNullOrWhiteSpace(input))
            {
                return result;
            }

            var document = ParseOpml(input);
            foreach (var outline in document.Descendants().Where(e => e.Name.LocalName.Equals("outline", StringComparison.OrdinalIgnoreCase)))
            {
                var feedUrl = Attribute(outline, "xmlUrl")?.Trim();
                if (string.IsNullOrEmpty(feedUrl)
                    || result.Any(p => p.FeedUrl.Equals(feedUrl, StringComparison.InvariantCultureIgnoreCase)))
                {
                    continue;
                }

                var title = Attribute(outline, "title");
                if (string.IsNullOrWhiteSpace(title))
                {
                    title = Attribute(outline, "text");
                }

                result.Add(new Podcast
                {
                    FeedUrl = feedUrl,
                    Title = string.IsNullOrWhiteSpace(title) ? feedUrl : title.Trim(),
                    Uri = Attribute(outline, "htmlUrl"),
                    Description = Attribute(outline, "description"),
                });
            }

            return result;
        }

        static XDocument ParseOpml(string input)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            try
            {
                using var reader = XmlReader.Create(new StringReader(input.Trim('\uFEFF', ' ', '\r', '\n', '\t')), settings);
                return XDocument.Load(reader);
            }
            catch (XmlException)
            {
                // Some apps write a bare '&' in titles or urls: escape it and try again
                var repaired = Regex.Replace(input.Trim('\uFEFF', ' ', '\r', '\n', '\t'), @"&(?!(?:[a-zA-Z][a-zA-Z0-9]*|#[0-9]+|#x[0-9a-fA-F]+);)", "&amp;");
                using var reader = XmlReader.Create(new StringReader(repaired), settings);
                return XDocument.Load(reader);
            }
        }

        static string Attribute(XElement element, string name)
        {
            return element.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;
        }

        sealed class Utf8StringWriter : StringWriter
        {
            public Utf8StringWriter(StringBuilder builder) : base(builder, CultureInfo.InvariantCulture) { }
            public override Encoding Encoding => new UTF8Encoding(false);
        }

        #endregion

        #region Full backup

        /// <summary>
        /// Shares a .ptbackup file: the gzipped copy of the database (checkpointed and vacuumed first)
        /// </summary>
        public async Task ExportFullBackupAsync()
        {
            try
            {
                ServiceLocatorPodcast.AnalyticsService?.TrackAction("backupAndRestore", "exportFull");
                var filesService = ServiceLocatorPodcast.FilesService;
                var fileName = GetExportFileName(FullBackupFileExtension);
                var completeFileName = filesService.GetLocalPathForTempFileName(fileName);

                await WriteFullBackupAsync(filesService, fileName);

                ShareFile(Translations.Export_Full, completeFileName, FullBackupMimeType);
            }
            catch (Exception ex)
            {
                ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(BackupAndRestoreServiceBase), nameof(ExportFullBackupAsync));
                await ErrorManagementService.DisplayErrorAsync(ex, false);
            }
        }

        static async Task WriteFullBackupAsync(IFilesService filesService, string fileName)
        {
            var dbPath = await StandardQueryBase.GetPathToDbAsync(true);

            // A consistent copy of the database even if the app writes meanwhile (SQLite's online backup reads the WAL too)
            var snapshotPath = filesService.GetLocalPathForTempFileName(fileName + ".db");
            if (File.Exists(snapshotPath))
            {
                File.Delete(snapshotPath);
            }

            try
            {
                await Task.Run(() =>
                {
                    using var source = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex, true);
                    source.Backup(snapshotPath);
                });

                using (var target = await filesService.OpenTempFileAsync(fileName))
                using (var gzip = new GZipStream(target, CompressionLevel.Optimal))
                using (var snapshot = File.OpenRead(snapshotPath))
                {
                    await snapshot.CopyToAsync(gzip);
                }
            }
            finally
            {
                try
                {
                    File.Delete(snapshotPath);
                }
                catch (Exception ex)
                {
                    ex.WriteLineIfDebuggerAttached();
                }
            }
        }

        #endregion

        static string GetExportFileName(string extension)
        {
            return $"PodcastsTracker_{DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture)}{extension}";
        }
    }
}
