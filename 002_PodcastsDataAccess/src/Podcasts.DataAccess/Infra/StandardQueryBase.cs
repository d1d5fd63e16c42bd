/*
 * Holds process-wide state shared by every query subclass: per-key async locks, per-query-type
 * in-memory caches, and one SQLite connection to LocalCache.db inside a folder path. The path
 * comes in through SetAppValues, and the first non-null set completes _dbpathSetTask. InitAsync is
 * started when the type initializes and waits on that task. It then opens the connection, switches
 * to WAL, raises user_version step by step to 17 and runs two warm-up queries. Callers await
 * EnsureInitAsync before querying, which waits for this work and for HttpQueryBase's own init.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using Podcasts.AsyncHelpers;
using Podcasts.Domain;
using Podcasts.Helpers;
using SQLite;

namespace Podcasts.DataAccess.Infra
{
	public abstract class StandardQueryBase
	{
		protected static readonly Random _Random = new Random();

		#region Static Management of in-memory-caches

		/// <summary>
		/// Entries are only ever added, so each distinct key keeps the same lock for the life of
		/// the process.
		/// </summary>
		static readonly Dictionary<string, AsyncLock> AsyncLocksMaps = new Dictionary<string, AsyncLock>();

		/// <summary>
		/// Outer key is a query type's simple Name; the inner map holds that type's cached results
		/// boxed as object.
		/// </summary>
		protected static Dictionary<string, Dictionary<string, object>> InMemoryCaches = new Dictionary<string, Dictionary<string, object>>();

		#endregion Static Management of in-memory-caches

		#region Static Management of Sqlite Cache/Db

		/// <summary>
		/// Created lazily by DbConnectionAsync; CloseConnectionAsync sets it back to null so the
		/// next access opens a new connection.
		/// </summary>
		static SQLiteAsyncConnection? _SqLiteAsyncConnection;

		static readonly object _DbConnectionLock = new object();

		protected static readonly AsyncLock _DbQueryAsyncLock = new AsyncLock();

		/// <summary>
		/// InitAsync waits only on this task, not on Preferences, so init stays blocked until a
		/// path is assigned through DbPath in this process, even when a path was stored on an
		/// earlier run.
		/// </summary>
		protected static readonly TaskCompletionSource<string> _dbpathSetTask = new TaskCompletionSource<string>();

        static readonly string _DbPathSettingsKey = "DbPathSettingsKey";

		static Task _InitTask = InitAsync();

        private static string? _DbPath;
        protected static string DbPath
        {
            // A null or empty field triggers a Preferences read that is cached in the field; if
            // nothing is stored it stays null and the next get reads Preferences again.
            get => string.IsNullOrEmpty(_DbPath) ? (_DbPath = Preferences.Default.Get<string?>(_DbPathSettingsKey, null)) : _DbPath;
			set
            {
                _DbPath = value;
                // Null only clears the field; the stored preference and _dbpathSetTask are left
                // alone, so the next get reloads the stored path.
                if (value is null)
				{ return; }

                Preferences.Default.Set(_DbPathSettingsKey, value);

                // TrySetResult lets only the first non-null assignment release InitAsync; later
                // assignments change DbPath but do not move an already-open connection.
                _dbpathSetTask.TrySetResult(value);
            }
		}

        #endregion Static Management of Sqlite Cache/Db

        /// <summary>
        /// Equal keys always get the same AsyncLock, so work for one key is serialized; the outer
        /// lock makes the lookup-then-insert atomic across threads.
        /// </summary>
        protected AsyncLock GetQueryAsyncLock(string cacheKeyForUrl)
		{
			lock (AsyncLocksMaps)
			{
				if (AsyncLocksMaps.TryGetValue(cacheKeyForUrl, out var asyncLock))
					return asyncLock;

				asyncLock = new AsyncLock();
				AsyncLocksMaps[cacheKeyForUrl] =asyncLock;
				return asyncLock;
			}
		}

		/// <summary>
		/// Returns the live shared dictionary for the type's simple Name, creating an empty one on
		/// first request.
		/// </summary>
		protected Dictionary<string, object> GetInMemoryCacheForQuery(Type type)
		{
			var queryName = type.Name;
			lock (InMemoryCaches)
			{
				if (InMemoryCaches.TryGetValue(queryName, out var res))
					return res;

				res = new Dictionary<string, object>();
				InMemoryCaches[queryName] =res;
				return res;
			}
		}

		/// <summary>
		/// The handler provider is stored before the path, so it is in place when setting the path
		/// lets the waiting InitAsync continue.
		/// </summary>
		public static void SetAppValues(string path, Func<HttpMessageHandler> httpMessageHandlerProvider)
		{
			RemoteQueryBase.QueryHandlerBuilder = httpMessageHandlerProvider;
			DbPath = path;
        }

		protected static SQLiteAsyncConnection DbConnectionAsync
		{
			get
			{
				lock (_DbConnectionLock)
				{
					if (_SqLiteAsyncConnection == null)
					{
						// FullMutex has SQLite serialize access to the single native connection
						// from multiple threads; the last argument stores DateTime values as
						// ticks.
						_SqLiteAsyncConnection = new SQLiteAsyncConnection(System.IO.Path.Combine(DbPath, "LocalCache.db"), SQLiteOpenFlags.Create | SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex , true);
						// A locked database makes SQLite retry for up to seven seconds before it
						// reports busy.
						_SqLiteAsyncConnection.GetConnection().BusyTimeout = TimeSpan.FromSeconds(7);
					}

					return _SqLiteAsyncConnection;
				}
			}
		}

		/// <summary>
		/// With extraCleaning, a full WAL checkpoint writes pending pages into the main file and
		/// VACUUM rebuilds it, so the single file at the returned path holds all data.
		/// </summary>
		public static async Task<string> GetPathToDbAsync(bool extraCleaning)
		{
			if (extraCleaning)
			{
				await DbConnectionAsync.ExecuteScalarAsync<int>("PRAGMA wal_checkpoint(FULL)");
                await DbConnectionAsync.ExecuteAsync("vacuum");
            }

			return System.IO.Path.Combine(DbPath, "LocalCache.db");
        }
        public static async Task CloseConnectionAsync()
        {
            // The field is cleared before closing, so any DbConnectionAsync access after this line
            // builds a new connection.
            var connection = _SqLiteAsyncConnection;
            _SqLiteAsyncConnection = null;
            // The blocking Lock and Wait run on a pool thread rather than the caller's thread.
            if (connection != null)
                await Task.Run(() =>
                {
                    using (connection.GetConnection().Lock()) // no query halfway: closed under one, it would hold the -wal and -shm files until it ends
                        connection.CloseAsync().Wait();
                });
        }

        /// <summary>
        /// Replaces the dictionary instead of clearing it, so references already handed out keep
        /// their old entries.
        /// </summary>
        public static void ClearMemoryCacheForQueryType<T>()
        {
            var queryName = typeof(T).Name;
            lock (InMemoryCaches)
            {
                InMemoryCaches[queryName] = new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Drops every per-type dictionary; GetInMemoryCacheForQuery creates fresh ones on demand.
        /// </summary>
        public static void ClearMemoryCache()
		{
			lock (InMemoryCaches)
			{
				InMemoryCaches.Clear();
			}
		}

		#region DB init and schema migration

		/// <summary>
		/// Because _dbpathSetTask is normally already complete by then, the new run goes straight
		/// on: the migrations do nothing at version 17, and the warm-up queries run again.
		/// </summary>
		public static void ReInit()
		{
			_InitTask = InitAsync();
		}

		/// <summary>
		/// The HttpQueryBase task is started first so both inits proceed together; each is awaited
		/// only while still incomplete, which keeps the common path synchronous.
		/// </summary>
		public static async ValueTask EnsureInitAsync()
		{
			var dbTagInitTask = HttpQueryBase.EnsureEtagDbInitAsync();
			if(!_InitTask.IsCompleted)
				await _InitTask.ConfigureAwait(false);
			if(!dbTagInitTask.IsCompleted)
				await dbTagInitTask.ConfigureAwait(false);
		}

		/// <summary>
		/// Besides the memory caches and the HttpQueryBase store, only Podcast rows are deleted
		/// here, in one transaction.
		/// </summary>
		public static Task ClearAllLocalCacheAsync()
		{
			ClearMemoryCache();
			HttpQueryBase.ClearAsync();
			return DbConnectionAsync.RunInTransactionAsync(con => con.DeleteAll<Podcasts.Domain.Podcast>());
		}

		private static async Task InitAsync()
		{
			await Task.Run(async () =>
			{
				using (var perfMon = new Helpers.Helpers.PerfMonitor("StandardQueryBase::InitAsync"))
				{
                    // Blocks until a path has been set in this process.
                    await _dbpathSetTask.Task;

                    perfMon.TraceSinceLast("StandardQueryBase : _dbpathSetTask");
					var connection = DbConnectionAsync;

					perfMon.TraceSinceLast("StandardQueryBase : db connection creation");
					// user_version is 0 for a newly created database file.
					var version = await connection.ExecuteScalarAsync<string>("PRAGMA user_version").ConfigureAwait(false);
					perfMon.TraceSinceLast("StandardQueryBase : db version read");

					await connection.ExecuteScalarAsync<string>("PRAGMA journal_mode = WAL;").ConfigureAwait(false);
					perfMon.TraceSinceLast("StandardQueryBase : WAL mode set");

					// A new database gets every table and the date index at once and goes straight
					// to 17, skipping each step below.
					if (version == "0")
					{
						await connection.CreateTablesAsync(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex, typeof(Domain.Podcast), typeof(Domain.PlayQueueItem), typeof(Domain.DownloadedItem), typeof(Domain.SeenEpisode), typeof(Domain.PodcastEpisode), typeof(InfoOnHome), typeof(PodcastSettings)).ConfigureAwait(false);
						await CreateV5IndexesAsync(connection).ConfigureAwait(false);
						await connection.ExecuteScalarAsync<string>("PRAGMA user_version=17;").ConfigureAwait(false);
						perfMon.TraceSinceLast("StandardQueryBase : db schema created fully");

						version = "17";
					}

					// Each step sees the version assigned by the step before, so a database at 3
					// runs every step from 3 to 17 in one start. CreateTablesAsync creates missing
					// tables and adds columns that are new in the model.
					if (version == "1")
					{
						await connection.CreateTablesAsync(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex, typeof(Domain.PodcastSettings)).ConfigureAwait(false);
						await connection.ExecuteScalarAsync<string>("PRAGMA user_version=2;").ConfigureAwait(false);

						version = "2";
					}

					if (version == "2")
					{
						await connection.CreateTablesAsync(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex, typeof(Domain.PodcastSettings)).ConfigureAwait(false);
						await connection.ExecuteScalarAsync<string>("PRAGMA user_version=3;").ConfigureAwait(false);

						version = "3";
					}

					if (version == "3")
					{
						await connection.CreateTablesAsync(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex, typeof(Domain.SeenEpisode)).ConfigureAwait(false);
						await connection.ExecuteScalarAsync<string>("PRAGMA user_version=4;").ConfigureAwait(false);

						version = "4";
					}

					if (version == "4")
					{
						await connection.CreateTablesAsync(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex, typeof(Domain.InfoOnHome)).ConfigureAwait(false);
						await connection.ExecuteScalarAsync<string>("PRAGMA user_version=5;").ConfigureAwait(false);

						version = "5";
					}

					if (version == "5")
					{
						await CreateV5IndexesAsync(connection).ConfigureAwait(false);
						await connection.ExecuteScalarAsync<string>("PRAGMA user_version=6;").ConfigureAwait(false);

						version = "6";
					}

					if (version == "6")
					{
						await connection.CreateTablesAsync(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex, typeof(Domain.PodcastSettings)).ConfigureAwait(false);
						await connection.ExecuteScalarAsync<string>("PRAGMA user_version=7;").ConfigureAwait(false);

						version = "7";
					}

					if (version == "7")
					{
						await connection.CreateTablesAsync(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex, typeof(Domain.InfoOnHome), typeof(Domain.PodcastEpisode)).ConfigureAwait(false);
						await connection.ExecuteScalarAsync<string>("PRAGMA user_version=8;").ConfigureAwait(false);

						version = "8";
					}

					if (version == "8")
					{
						await connection.CreateTablesAsync(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex, typeof(Domain.InfoOnHome), typeof(Domain.PodcastEpisode), typeof(PlayQueueItem)).ConfigureAwait(false);
						await connection.ExecuteScalarAsync<string>("PRAGMA user_version=9;").ConfigureAwait(false);

						version = "9";
					}

					if (version == "9")
					{
						await connection.CreateTablesAsync(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex, typeof(Domain.Podcast)).ConfigureAwait(false);
						await connection.ExecuteScalarAsync<string>("PRAGMA user_version=10;").ConfigureAwait(false);

						version = "10";
					}

					if (version == "10")
					{
						await connection.CreateTablesAsync(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex, typeof(Domain.InfoOnHome), typeof(Domain.PlayQueueItem)).ConfigureAwait(false);
						// Speeds up lookups of a podcast by feed URL; SQLite identifiers are
						// case-insensitive, so 'Feedurl' matches the FeedUrl column.
						await connection.ExecuteScalarAsync<string>("CREATE INDEX IF NOT EXISTS 'Podcast_FeedUrl' on 'Podcast'('Feedurl');").ConfigureAwait(false);
						await connection.ExecuteScalarAsync<string>("PRAGMA user_version=11;").ConfigureAwait(false);

						version = "11";
					}
					if (version == "11")
					{
						await connection.CreateTablesAsync(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex, typeof(Domain.PodcastSettings)).ConfigureAwait(false);
						await connection.ExecuteScalarAsync<string>("PRAGMA user_version=12;").ConfigureAwait(false);

						version = "12";
					}
					if (version == "12")
					{
						await connection.CreateTablesAsync(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex, typeof(Domain.PodcastSettings)).ConfigureAwait(false);
						await connection.ExecuteScalarAsync<string>("PRAGMA user_version=13;").ConfigureAwait(false);

						version = "13";
					}

					if (version == "13")
					{
						await connection.CreateTablesAsync(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex, typeof(Domain.PlayQueueItem)).ConfigureAwait(false);
						await connection.ExecuteScalarAsync<string>("PRAGMA user_version=14;").ConfigureAwait(false);

						version = "14";
					}

					if (version == "14")
					{
						await connection.CreateTablesAsync(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex, typeof(Domain.PodcastSettings)).ConfigureAwait(false);
						await connection.ExecuteScalarAsync<string>("PRAGMA user_version=15;").ConfigureAwait(false);

						version = "15";
					}

					if (version == "15")
					{
						await connection.CreateTablesAsync(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex, typeof(PodcastEpisode), typeof(Podcast), typeof(InfoOnHome), typeof(PlayQueueItem)).ConfigureAwait(false);
						await connection.ExecuteScalarAsync<string>("PRAGMA user_version=16;").ConfigureAwait(false);

						version = "16";
					}

					if (version == "16")
					{
						await connection.CreateTablesAsync(CreateFlags.ImplicitPK | CreateFlags.ImplicitIndex, typeof(PlayQueueItem), typeof(Podcast)).ConfigureAwait(false);
						await connection.ExecuteScalarAsync<string>("PRAGMA user_version=17;").ConfigureAwait(false);

						version = "17";
					}

					// These warm-up queries run inside init itself, so they are flagged with
					// DoNotEnsureInit; their results are discarded, and the trace label marks this
					// step as cache loading.
					await new GetPlayQueueQuery { DoNotEnsureInit = true }.ExecuteAsync().ConfigureAwait(false);
					await new GetDownloadedItemsOfPodcast(null) { DoNotEnsureInit = true }.ExecuteAsync().ConfigureAwait(false);

					perfMon.TraceSinceLast("StandardQueryBase : cache");
				}
			}).ConfigureAwait(false);
		}

        public static async Task MigrateEpisodeIdToIncludePodcastIdHashesAsync()
        {
            var connection = DbConnectionAsync;

            // The map value is the Base64 of the Id's UTF-8 bytes: Id "ab" gives bytes 0x61 0x62,
            // so "YWI=", and the prefix becomes "YWI=_".
            var hashDict = (await new GetAllPodcastLocalQuery().ExecuteAsync()).ToDictionary(k => k.Id, k => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(k.Id)));
            using (var perfMon = new Helpers.Helpers.PerfMonitor("Update "))
            {
                foreach (var podcastIdHash in hashDict)
                {
                    var prefix = podcastIdHash.Value + "_";
                    // Prepends the prefix to a row's key unless a row already holds the prefixed
                    // key. A row already holding "YWI=_x" is prefixed again, because no
                    // "YWI=_YWI=_x" row exists, so repeated calls keep changing keys.
                    await connection.ExecuteScalarAsync<string>("UPDATE PodcastEpisode SET Guid = ?||Guid WHERE PodcastId=? AND NOT EXISTS (SELECT 1 FROM PodcastEpisode AS c WHERE c.Guid = ?|| PodcastEpisode.Guid)", prefix, podcastIdHash.Key, prefix).ConfigureAwait(false);
                    await connection.ExecuteScalarAsync<string>("UPDATE DownloadedItem SET Guid = ?||Guid WHERE PodcastId=? AND NOT EXISTS (SELECT 1 FROM DownloadedItem AS c WHERE c.Guid = ?|| DownloadedItem.Guid)", prefix, podcastIdHash.Key, prefix).ConfigureAwait(false);
                    await connection.ExecuteScalarAsync<string>("UPDATE InfoOnHome SET Guid = ?||Guid WHERE PodcastId=? AND NOT EXISTS (SELECT 1 FROM InfoOnHome AS c WHERE c.Guid = ?|| InfoOnHome.Guid)", prefix, podcastIdHash.Key, prefix).ConfigureAwait(false);
                    await connection.ExecuteScalarAsync<string>("UPDATE SeenEpisode SET Guid = ?||Guid WHERE PodcastId=? AND NOT EXISTS (SELECT 1 FROM SeenEpisode AS c WHERE c.Guid = ?|| SeenEpisode.Guid)", prefix, podcastIdHash.Key, prefix).ConfigureAwait(false);
                    // PlayQueueItem is keyed by Id rather than Guid, so the same prefixing is
                    // applied to that column.
                    await connection.ExecuteScalarAsync<string>("UPDATE PlayQueueItem SET Id = ?||Id WHERE PodcastId=? AND NOT EXISTS (SELECT 1 FROM PlayQueueItem AS c WHERE c.Id = ?|| PlayQueueItem.Id)", prefix, podcastIdHash.Key, prefix).ConfigureAwait(false);

                    perfMon.TraceSinceLast($"UPDATED {podcastIdHash}");
                }
            }
        }

        /// <summary>
        /// Named after schema step 5, but the new-database branch also uses it.
        /// </summary>
        private static Task<string> CreateV5IndexesAsync(SQLiteAsyncConnection connection)
        {
            return connection.ExecuteScalarAsync<string>("CREATE INDEX IF NOT EXISTS 'PodcastEpisode_Date' on 'PodcastEpisode'('Date');");
        }

        /// <summary>
        /// Set on queries started from InitAsync.
        /// </summary>
        protected bool DoNotEnsureInit { get; set; }

        #endregion DB init and schema migration
    }
}
