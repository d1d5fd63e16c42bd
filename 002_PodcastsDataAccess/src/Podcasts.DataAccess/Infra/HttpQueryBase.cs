using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Podcasts.Helpers;
using SQLite;

namespace Podcasts.DataAccess.Infra
{
    public class HttpQueryBase : StandardQueryBase
    {
        internal bool DisableEtagManagement { get; set; }
        
        private static SQLiteAsyncConnection _EtagSqLiteAsyncConnection;
        private static readonly Task _InitTask;

        /// <summary>
        /// Starts at type load, but InitDbAsync blocks until _dbpathSetTask completes. Until then
        /// _EtagSqLiteAsyncConnection is null, so every member that uses it must first await
        /// EnsureEtagDbInitAsync.
        /// </summary>
        static HttpQueryBase()
        {
            _InitTask = InitDbAsync();
        }
        
        /// <summary>
        /// Awaitable function that can be used to wait for the database to be initialized. Used to ensure
        /// a connection to the local database exists. 
        /// </summary>
        internal static async ValueTask EnsureEtagDbInitAsync()
        {
            if (!_InitTask.IsCompleted)
            {
                await _InitTask.ConfigureAwait( false );
            }
        }

        /// <summary>
        /// Initialize the etag database once the database path is known
        /// </summary>
        private static Task InitDbAsync()
        {
            // Task.Run keeps the static constructor from blocking while it waits for the database
            // path.
            return Task.Run(async () =>
            {
                await _dbpathSetTask.Task;
                
                _EtagSqLiteAsyncConnection = new SQLiteAsyncConnection(System.IO.Path.Combine(DbPath, "etags.db"), SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache, true );
                // When another connection holds a lock, calls retry for up to 2 seconds before
                // failing.
                _EtagSqLiteAsyncConnection.GetConnection().BusyTimeout = TimeSpan.FromSeconds( 2 );

                var currentVersion = await _EtagSqLiteAsyncConnection.ExecuteScalarAsync<string>( "PRAGMA user_version" ).ConfigureAwait( false );
                
                // A user_version of 0 means the file has never been set up, so the table is
                // created only here. A schema change needs a new version number and its own
                // branch.
                if (currentVersion == "0")
                {
                    // whenever the table structure change, we need to update the 'user_version' number
                    // https://www.sqlite.org/pragma.html#pragma_user_version
                    await _EtagSqLiteAsyncConnection.CreateTableAsync<EtagValue>( CreateFlags.AllImplicit );
                    await _EtagSqLiteAsyncConnection.ExecuteScalarAsync<string>( "PRAGMA user_version=1;").ConfigureAwait( false );
                    // SQLite keeps WAL journal mode in the database file, so setting it once at
                    // creation is enough.
                    await _EtagSqLiteAsyncConnection.ExecuteScalarAsync<string>( "PRAGMA journal_mode = WAL;" ).ConfigureAwait( false );
                }
            } );
        }

        /// <summary>
        /// Remove all elements from the cache
        /// </summary>
        protected internal static async Task ClearAsync()
        {
            await EnsureEtagDbInitAsync().ConfigureAwait( false );

            await _EtagSqLiteAsyncConnection.RunInTransactionAsync(c =>
            {
               c.DeleteAll<EtagValue>();
            }).ConfigureAwait( false );
        }
        
        /// <summary>
        /// Store a new ETag if response has one
        /// </summary>
        /// <param name="response">The response of the API which may contains the "ETag" header</param>
        /// <param name="cacheKeyForUrl">url prefix (with api key)</param>
        protected async Task StoreEtagAsync(HttpResponseMessage response, string cacheKeyForUrl)
        {
            if (DisableEtagManagement || response.Headers == null)
            {
                return;
            }

            string etag;
            // HttpHeaders matches header names case-insensitively, so "ETag" is found as well.
            // Only the first value is kept.
            if (response.Headers.TryGetValues("etag", out var values))
            {
                etag = values.FirstOrDefault();
            }
            else
            {
                return;
            }
            
            await EnsureEtagDbInitAsync().ConfigureAwait( false );

            // Id is the primary key, so a newer etag for the same URL replaces the older row.
            await _EtagSqLiteAsyncConnection.RunInTransactionAsync(c =>
            {
                c.InsertOrReplace( new EtagValue
                {
                    Etag = etag,
                    Id = cacheKeyForUrl
                } );
            }).ConfigureAwait( false );
        }

        /// <summary>
        /// Remove an Etag in the cache
        /// </summary>
        /// <param name="cacheKeyForUrl">the url prefix (with api key)</param>
        protected async Task ClearEtagForUrlAsync(string cacheKeyForUrl)
        {
            if (DisableEtagManagement)
            {
                return;
            }
            
            await EnsureEtagDbInitAsync().ConfigureAwait( false );

            var etag = await _EtagSqLiteAsyncConnection.Table<EtagValue>()
                                           .Where( e => e.Id == cacheKeyForUrl )
                                           .FirstOrDefaultAsync()
                                           .ConfigureAwait( false );
            if (etag != null)
            {
                await _EtagSqLiteAsyncConnection.DeleteAsync( etag ).ConfigureAwait( false );
            }
            
        }

        /// <summary>
        /// Configure a RQ to use Http considering when an etag exists in cache
        /// </summary>
        /// <param name="cacheKeyForUrl">url prefix (with api key)</param>
        /// <param name="request">the http request object</param>
        protected async Task SetEtagToHttpRequestAsync(string cacheKeyForUrl, HttpRequestMessage request)
        {
            if (DisableEtagManagement)
            {
                return;
            }

            await EnsureEtagDbInitAsync().ConfigureAwait( false );

            var etag = await _EtagSqLiteAsyncConnection.Table<EtagValue>()
                                                       .Where( e => e.Id == cacheKeyForUrl )
                                                       .FirstOrDefaultAsync()
                                                       .ConfigureAwait( false );

            // A missing row or an empty etag sends no If-None-Match, so the server returns the
            // full body.
            if (!string.IsNullOrEmpty(etag?.Etag))
            {
                request.Headers.TryAddWithoutValidation("If-None-Match", etag.Etag);
            }
        }
        
        /// <summary>
        /// Remove all etags in storage related to a query type. 
        /// </summary>
        public static async Task ClearEtagsForQueryAsync<T>()
        {
            // The trailing "_" matches the separator GetCacheKeyForUrl puts after the type name.
            // With it, "FeedQuery_" does not also match keys of a type named "FeedQueryAll".
            var typeName = typeof(T).Name + "_";
            
            await EnsureEtagDbInitAsync().ConfigureAwait( false );
            
            await _EtagSqLiteAsyncConnection.RunInTransactionAsync(c =>
            {
                // Reading and deleting happen in one transaction, so rows written meanwhile are
                // not half-deleted.
                var values = c.Table<EtagValue>().Where( e=>e.Id.StartsWith( typeName, StringComparison.Ordinal ) ).ToList();

                foreach (var value in values)
                {
                    c.Delete( value );
                }
                
            }).ConfigureAwait( false );
        }
        
        /// <summary>
        /// Generate a cache key based on received url
        /// </summary>
        /// <param name="formattedUrl">url + parameters</param>
        /// <returns>cache key</returns>
        protected string GetCacheKeyForUrl(string formattedUrl)
        {
            // The runtime type name lets each subclass keep its own keys for the same URL. Types
            // with the same name in different namespaces share a prefix.
            var qTypeName = GetType().Name;
            
            // cannot append the full url directly due to restriction with filename characters
            // cannot replace invalid ones because collisions might occur ("%" or "?" => "_" but "_" might already exist)
            var toHash = GetHashForString(formattedUrl);
            
            // Base64 can contain '+', '/' and '='. Escaping turns them into %2B, %2F and %3D.
            // Example: "ab?" encodes to "YWI/", giving "FeedQuery_YWI%2F".
            return qTypeName + "_" + Uri.EscapeDataString( toHash );
        }

        /// <summary>
        /// This is Base64 of the UTF-8 bytes, not a digest. It is reversible, so two different URLs
        /// never share a key, and its length is about 4/3 of the byte count.
        /// </summary>
        private static string GetHashForString(string strMsg)
        {
            var msg = System.Text.Encoding.UTF8.GetBytes(strMsg);
            return Convert.ToBase64String(msg);
        }
    }
}
