/*
 * Sends HTTP GET, POST and DELETE requests to an abstract target URI plus escaped query
 * parameters, and deserializes JSON answers with Newtonsoft.Json. All queries share one lazily
 * created HttpClient, guarded by a static lock. For a GET, the code looks up a stored ETag by a
 * cache key derived from the formatted URL and sends it as If-None-Match. A 304 answer sets
 * IsNotModified and returns null; after a successful deserialization the new ETag is stored.
 * Concurrent GETs wait until the first GET has received its response headers or ended. Non-success
 * codes go through an overridable handler that turns 404 into NotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Microsoft.Maui.Networking;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;
using Podcasts.Helpers;

namespace Podcasts.DataAccess.Infra
{
    /// <summary>
    /// Enable to request something from the API and process the answer
    /// </summary>
    public abstract class RemoteQueryBase : HttpQueryBase
    {
        private static int _HowMuchHttpClientCreated = 0;

        /// <summary>
        /// When set, each new HttpClient is built on the handler this factory returns; otherwise
        /// the client uses a default handler.
        /// </summary>
        internal static Func<HttpMessageHandler> QueryHandlerBuilder { get; set; }

        /// <summary>
        /// Makes concurrent requests wait until the first request has been sent. 
        /// </summary>
        private static TaskCompletionSource<bool> _FirstRequestHttpClientAsyncLock = null;
        /// <summary>
        /// Settings for the string-based deserialization in ExecutePostAsync; Utc handling makes
        /// parsed dates come back as UTC DateTime values.
        /// </summary>
        private static readonly Lazy<JsonSerializerSettings> _JsonSerializerSettings = new Lazy<JsonSerializerSettings>(() =>
        {
            return new JsonSerializerSettings()
            {
                DateTimeZoneHandling = DateTimeZoneHandling.Utc
            };
        });
        /// <summary>
        /// Reused by DeserializeAnswerAsync for streamed GET answers, with the same UTC date
        /// handling as the POST settings.
        /// </summary>
        private static readonly JsonSerializer jsonSerializer = new JsonSerializer()
        {
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };
        /// <summary>
        /// Guards creation of the shared HttpClient and of the first-request gate, so each one is
        /// created at most once across threads.
        /// </summary>
        private static readonly object _Locker = new object();
        /// <summary>
        /// When true, the raw response text is written to debug output before the result is
        /// returned.
        /// </summary>
        protected bool DumpAnswer { get; set; }
        /// <summary>
        /// When true, GET answers are deserialized on the current continuation instead of on a
        /// Task.Run thread-pool thread.
        /// </summary>
        public bool NoNeedToDeserializeOnASeparateThread { get; set; }
        
        /// <summary>
        /// Parameters to define before calling the Execute function
        /// </summary>
        public Dictionary<string, string> GetParameters { get; }
        
        /// <summary>
        /// Will EXPLODE if the Url is bad
        ///</summary>
        protected abstract string TargetUri { get; }

        /// <summary>
        /// Single client shared by all queries; CreateHttpClientAsync assigns it only while it is
        /// still null.
        /// </summary>
        private static HttpClient _httpClient = null;
        /// <summary>
        /// Lock for CreateHttpClientForXml; unlike the shared client, each call there builds a new
        /// client.
        /// </summary>
        private static object _CreateHttpClientForXmlAsyncLock = new object();

        /// <summary>
        /// Set when the server answered that the data was not modified since the stored etag
        /// </summary>
        public bool IsNotModified { get; protected set; }

        /// <summary>
        /// Starts with no GET parameters, so the URL is TargetUri alone until entries are added.
        /// </summary>
        protected RemoteQueryBase()
        {
            GetParameters = new Dictionary<string, string>();
        }

        protected Task<HttpClient> GetHttpClientAsync()
        {
            return CreateHttpClientAsync();
        }

        /// <summary>
        /// On the first call, creates the shared client under _Locker with a 24-second timeout;
        /// later calls return the same instance wrapped in an already completed Task.
        /// </summary>
        internal static Task<HttpClient> CreateHttpClientAsync( )
        {
            lock (_Locker)
            {
                if (_httpClient == null)
                {
                    _httpClient = QueryHandlerBuilder != null ? new HttpClient(QueryHandlerBuilder()) : new HttpClient();
                    // a bit lower than 30 seconds because iOS will send a crash app is in background and request takes longer
                    _httpClient.Timeout = TimeSpan.FromSeconds(24); 
                }

                return Task.FromResult(_httpClient);
            }
        }
        
        /// <summary>
        /// Builds a fresh client on every call, with a 15-second timeout and browser-like Accept,
        /// upgrade-insecure-requests and User-Agent headers; the caller owns the returned client.
        /// </summary>
        internal static HttpClient CreateHttpClientForXml()
        {
            lock (_CreateHttpClientForXmlAsyncLock)
            {
                var httpClient = QueryHandlerBuilder != null ? new HttpClient(QueryHandlerBuilder()) : new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(15);

                httpClient.DefaultRequestHeaders.Accept.TryParseAdd("text/html");
                httpClient.DefaultRequestHeaders.Accept.TryParseAdd("application/xhtml+xml");
                httpClient.DefaultRequestHeaders.Accept.TryParseAdd("application/xml");
                httpClient.DefaultRequestHeaders.Accept.TryParseAdd("image/webp");
                httpClient.DefaultRequestHeaders.Accept.TryParseAdd("image/apng");
                httpClient.DefaultRequestHeaders.Accept.TryParseAdd("*/*");

                httpClient.DefaultRequestHeaders.Add( "upgrade-insecure-requests", "1" );
                httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd( "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_14_2) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/71.0.3578.98 Safari/537.36" );

                return httpClient;
            }
        }

        /// <summary>
        /// POSTs param as JSON, leaving out null properties, to TargetUri with the GET parameters
        /// appended. A string T receives the raw body; any other T is deserialized on a thread-pool
        /// thread. Non-success answers go to ManageNonSuccessStatusCode along with request headers,
        /// response headers and body.
        /// </summary>
        protected async Task<T> ExecutePostAsync<T, TParam>(TParam param) where T : class
        {
            var targetUri = TargetUri + GenerateGetParameterSuffix();

            // sérialisation du paramètre
            var jsonString = JsonConvert.SerializeObject(value: param,
                                                         settings: new JsonSerializerSettings()
                                                                   {
                                                                       NullValueHandling = NullValueHandling.Ignore
                                                                   });

            // création du contenu http du message
            var content = new StringContent(content: jsonString);
            // Replaces StringContent's default text/plain type so the body is labelled as JSON.
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(input: "application/json");

            var httpClient = await GetHttpClientAsync().ConfigureAwait( false );
            var response = await httpClient.PostAsync(new Uri(targetUri), content).ConfigureAwait( false );
            // The body is read before the status check so it can be added to the error details.
            var stringResponse = await response.Content.ReadAsStringAsync().ConfigureAwait( false );
            
            if (!response.IsSuccessStatusCode)
            {
                var extraData = "";

                // Building the detail text must not replace the real failure, so any exception
                // here is swallowed and extraData stays empty.
                try
                {
                    var reqHeaders = httpClient.DefaultRequestHeaders.ToString();
                    var respHeaders = response.Headers.ToString();

                    extraData = $"Headers({reqHeaders}), RespHeaders({respHeaders}), Response({stringResponse})";
                }
                catch
                {
                }

                ManageNonSuccessStatusCode( response, targetUri, extraData );
            }

            if (DumpAnswer)
            {
                Debug.WriteLine(stringResponse);
            }

            // For T = string the body is returned as-is, with no JSON parsing.
            if (typeof(T) == typeof(string))
            {
                return stringResponse as T;
            }
            
            // ReSharper disable once RedundantTaskResultSpecification => compilo error if remove
            return await Task.Run<T>( () =>
            {
                return JsonConvert.DeserializeObject<T>( stringResponse, _JsonSerializerSettings.Value );
            } ).ConfigureAwait( false );
        }

        protected Task<T> ExecuteGetAsync<T>()  where T : class
        {
            return ExecuteGetAsync<T>( CancellationToken.None );
        }

        /// <summary>
        /// The full version of ExecuteGetAsync
        /// </summary>
        protected async Task<T> ExecuteGetAsync<T>( CancellationToken cancelToken ) where T : class
        {
            var targetUri = string.Empty;
            try
            {
                // The cache key is the query type name, an underscore, then the escaped Base64 of
                // this full URL, so each distinct parameter set gets its own ETag entry.
                targetUri = GetFormattedUrl();

                var cacheKeyForUrl = GetCacheKeyForUrl(targetUri);
                var messageToSend = new HttpRequestMessage(HttpMethod.Get, targetUri);

                // Adds If-None-Match only when a non-empty ETag is stored for this key and ETag
                // management is enabled.
                await SetEtagToHttpRequestAsync(cacheKeyForUrl, messageToSend).ConfigureAwait( false );

                bool needToWait = false;

                // The first GET to get here creates the gate and goes on; every later GET finds it
                // non-null and waits. The gate is completed once and never reset, so only requests
                // issued before the first response headers arrive are actually delayed.
                lock (_Locker)
                {
                    if (_FirstRequestHttpClientAsyncLock == null)
                    {
                        _FirstRequestHttpClientAsyncLock = new TaskCompletionSource<bool>();
                    }
                    else
                    {
                        needToWait = true;
                    }
                }

                if (needToWait)
                {
                    await _FirstRequestHttpClientAsyncLock.Task.ConfigureAwait( false );

                    // The wait on the gate ignores the token, so cancellation is only checked
                    // after the wait ends.
                    cancelToken.ThrowIfCancellationRequested();
                }

                // ResponseHeadersRead returns once headers arrive, so the body is streamed during
                // deserialization instead of being buffered first; the using disposes the response
                // when the method exits.
                using var response = await ( await GetHttpClientAsync().ConfigureAwait( false ) ).SendAsync( messageToSend, HttpCompletionOption.ResponseHeadersRead, cancelToken ).ConfigureAwait( false );
                
                // Releases any waiting requests as soon as the first response headers are in.
                _FirstRequestHttpClientAsyncLock.TrySetResult( true );

                cancelToken.ThrowIfCancellationRequested();

                // A 304 means the stored ETag still matches: the method returns null with
                // IsNotModified set and skips storing an ETag.
                if (!DisableEtagManagement && response.StatusCode == HttpStatusCode.NotModified)
                {
                    IsNotModified = true;
                    return null;
                }

                if (!response.IsSuccessStatusCode)
                {
                    ManageNonSuccessStatusCode( response, targetUri );
                }

                if (DumpAnswer)
                {
                    Debug.WriteLine(await response.Content.ReadAsStringAsync().ConfigureAwait( false ));
                }

                cancelToken.ThrowIfCancellationRequested();
                
                T result;
                // Choosing the separate thread keeps the parse of large JSON bodies off the
                // caller's thread; the token also stops Task.Run from starting if cancellation is
                // already requested.
                if (NoNeedToDeserializeOnASeparateThread)
                {
                    result = await DeserializeAnswerAsync<T>(response).ConfigureAwait( false );
                }
                else
                {
                    using (var perf = new Helpers.Helpers.PerfMonitor( "Task Creation" ))
                    {
                        result = await Task.Run( async () =>
                        {
                            perf.TraceSinceLast( "processing task" );
                            
                            return await DeserializeAnswerAsync<T>( response ).ConfigureAwait( false );
                        }, cancelToken ).ConfigureAwait(false);
                    }
                }

                cancelToken.ThrowIfCancellationRequested();
                
                // The ETag is saved only after the body was deserialized without error, so a
                // failed read leaves any previously stored ETag for this key as it was.
                await StoreEtagAsync(response, cacheKeyForUrl).ConfigureAwait( false );

                return result;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Releases waiting requests even when the first request failed or was cancelled
                // before headers arrived. The gate is null if the failure came before it was
                // created, and TrySetResult makes repeated calls harmless.
                _FirstRequestHttpClientAsyncLock?.TrySetResult( true );
            }
        }

        /// <summary>
        /// Streams the body through a JsonTextReader into the shared serializer, so the response is
        /// never copied into one string.
        /// </summary>
        private static async Task<T> DeserializeAnswerAsync<T>( HttpResponseMessage response ) where T : class
        {
            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait( false ))
            {
                using (var streamReader = new StreamReader(stream))
                {
                    using (var jsonReader = new JsonTextReader(streamReader))
                    {
                        return jsonSerializer.Deserialize<T>(jsonReader);
                    }
                }
            }
        }

        /// <summary>
        /// Sends DELETE to the formatted URL and returns the numeric status code, for example 204
        /// for No Content. Non-success codes go through ManageNonSuccessStatusCode, which throws in
        /// its base form.
        /// </summary>
        protected async Task<int> ExecuteDeleteAsync( CancellationToken cancelToken )
        {
            var targetUri = GetFormattedUrl();
            var response = await ( await GetHttpClientAsync().ConfigureAwait( false ) ).DeleteAsync( new Uri(targetUri), cancelToken ).ConfigureAwait( false );

            cancelToken.ThrowIfCancellationRequested();

            if (!response.IsSuccessStatusCode)
            {
                await response.Content.ReadAsStringAsync().ConfigureAwait( false );

                ManageNonSuccessStatusCode( response, targetUri );
            } 
            
            cancelToken.ThrowIfCancellationRequested();

            return (int) response.StatusCode;
        }

        /// <summary>
        /// Base handling: 404 becomes NotFoundException, and any other non-success status makes
        /// EnsureSuccessStatusCode throw HttpRequestException. targetUri and extraData are passed
        /// for overrides; the base method does not use them.
        /// </summary>
        protected virtual void ManageNonSuccessStatusCode(HttpResponseMessage response, string targetUri, string extraData = "")
        {
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new NotFoundException();
            }
            
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// When true, spaces in parameter values are sent as '+' instead of '%20'.
        /// </summary>
        protected bool DoNotEscapePlusSign { get; set; }

        /// <summary>
        /// Builds '?key=value&amp;...' from GetParameters, escaping values only and appending keys
        /// as given. Example: q = 'a b' gives '?q=a%20b', or '?q=a+b' with DoNotEscapePlusSign,
        /// while a literal '+' in a value stays '%2B' in both cases.
        /// </summary>
        private string GenerateGetParameterSuffix()
        {
            // With no parameters the URL gets no '?' at all.
            if (GetParameters.Count == 0)
                return String.Empty;

            var retVal = "?" +
                         string.Join("&",
                                     from kVp in GetParameters
                                     let tmpValue = Uri.EscapeDataString(kVp.Value)
                                     select kVp.Key + "=" + ( DoNotEscapePlusSign ? tmpValue.Replace( "%20", "+" ) : tmpValue ));
            
            return retVal;
        }

        /// <summary>
        /// Same URL that POST builds inline; GET and DELETE send to it, and GET derives its ETag
        /// cache key from it.
        /// </summary>
        protected string GetFormattedUrl()
        {
            return TargetUri + GenerateGetParameterSuffix();
        }
    }
}
