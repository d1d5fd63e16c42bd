using System.Diagnostics;
using Podcasts.AsyncHelpers;
using SQLite;

namespace Podcasts.DataAccess.Infra;

/// <summary>
/// A cache-first query: memory cache, then persistent store, then remote. Remote results are
/// written back to both caches unless the matching flag disables that.
/// </summary>
public abstract class StandardQueryBase<T> : RemoteQueryBase
	where T : class, new()
{
	protected abstract Task<T> ExecuteRemoteAsync(CancellationToken cancellationToken);
	protected abstract Task<T> ExecuteLocalAsync();
	protected abstract Task SaveLocalAsync(T toSave);

	public bool DisableReadFromCache { get; set; }
	public bool DisableReadFromPersistentCache { get; set; }
	public bool DisableWriteToPersistentCache { get; set; }
	public bool DisableMemoryCache { get; set; }
	public bool DisableRemoteReading { get; set; }

	/// <summary>
	/// If result will be ignored, we don't need to read from cache if get Not Modified
	/// </summary>
	public bool ResultWillBeIgnored { get; set; }

	protected virtual void OnRemoteExecuted(string cacheKeyUrl)
	{
	}

	public Task<T> ExecuteAsync()
	{
		return ExecuteAsync(CancellationToken.None);
	}

	private async Task<T?> ReadFromCacheAsync(string cacheKeyForUrl, bool onlyMemoryCache=false)
	{
		// The "CACHE_" prefix keeps this lock distinct from the bare-key lock that ExecuteAsync
		// already holds when it calls here.
		using (var locker = await GetQueryAsyncLock("CACHE_" + cacheKeyForUrl).LockAsync().ConfigureAwait(false))
		{
			Dictionary<string, object?> inMemoryCache;
			lock (InMemoryCaches)
			{
				// The outer lock guards the dictionary of per-type caches. The per-type cache then
				// gets its own lock below.
				inMemoryCache = GetInMemoryCacheForQuery(GetType());
			}

			if (!DisableMemoryCache)
			{
				lock (inMemoryCache)
				{
					// A stored null counts as a miss.
					if (inMemoryCache.TryGetValue(cacheKeyForUrl, out var memoryEntity) && memoryEntity is not null)
					{
						return (memoryEntity as T)!;
					}
				}
			}

			// With onlyMemoryCache, the recheck under the fetch lock skips the database read that
			// was already tried before locking.
			if (DisableReadFromPersistentCache || onlyMemoryCache) return null;

			// Then from cache
			return await ExecuteLocalInternalAsync(3).ConfigureAwait(false);
		}
	}

	public async Task<T> ExecuteAsync(CancellationToken cancellationToken)
	{
		var url = GetFormattedUrl();
		var cacheKeyForUrl = GetCacheKeyForUrl(url);

		if (!DoNotEnsureInit)
		{
			await EnsureInitAsync().ConfigureAwait(false);
		}

		if (!DisableReadFromCache)
		{
			var inMemoryEntity = await ReadFromCacheAsync(cacheKeyForUrl).ConfigureAwait(false);
			if (inMemoryEntity != null) return inMemoryEntity;
		}

		// Nothing found in cache
		// We'll lock anyway to do not request the server multiple times if we request the same url multiple times at same time
		using (var asyncLocker = await GetQueryAsyncLock(cacheKeyForUrl).LockAsync().ConfigureAwait(false))
		{
			// Another caller for the same URL may have filled the memory cache while this one
			// waited for the lock.
			if (!DisableReadFromCache) 
			{
				// but perhaps, before executing locked code, the cache is now filled by another async queries
				var memoryEntity = await ReadFromCacheAsync(cacheKeyForUrl, onlyMemoryCache: true).ConfigureAwait(false);
				if (memoryEntity != null) return memoryEntity;
			}

			// On a cache miss, callers that set DisableRemoteReading get null.
			if (DisableRemoteReading)
			{
				// We tried local cache
				return null;
			}

			var remote = await ExecuteRemoteAsync(cancellationToken).ConfigureAwait(false);
			// The hook runs before IsNotModified is checked, so it sees both fresh and
			// not-modified responses.
			OnRemoteExecuted(cacheKeyForUrl);
			// The server answered not modified, so the cached copy is returned instead of remote.
			if (IsNotModified)
			{
				if (ResultWillBeIgnored)
				{
					return null;
				}
				
				var localExecution = await ReadFromCacheAsync(cacheKeyForUrl).ConfigureAwait(false);
				if (localExecution == null)
				{
					// No cache, we must re-execute remotely without etag
					// Perhaps, data was removed by user from cache
					DisableEtagManagement = true;
					// Disabling the etag forces a full response. This retried result is returned
					// without being written to either cache.
					remote = await ExecuteRemoteAsync(cancellationToken).ConfigureAwait(false);
					return remote;
				}

				return localExecution;
			}

			// The persistent save comes before the memory update. If the save throws, the memory
			// cache stays untouched.
			if (!DisableWriteToPersistentCache)
			{
				await SaveLocalInternalAsync(cacheKeyForUrl, remote, 3).ConfigureAwait(false);
			}

			if (!DisableMemoryCache)
			{
				Dictionary<string, object?> inMemoryCache;
				lock (InMemoryCaches)
				{
					inMemoryCache = GetInMemoryCacheForQuery(GetType());
				}

				lock (inMemoryCache)
				{
					inMemoryCache[cacheKeyForUrl] = remote;
				}
			}

			return remote;
		}
	}

	/// <summary>
	/// This methods allows to protect database write/read between multiple instances of the application (debug & release)
	/// and account for other SQLLite errors
	/// </summary>
	private async Task<T?> ExecuteLocalInternalAsync(int tryLeft)
	{
		try
		{
			using (var asyncLocker = await _DbQueryAsyncLock.LockAsync().ConfigureAwait(false))
			{
				return await ExecuteLocalAsync().ConfigureAwait(false);
			}
		}
		catch (SQLiteException ex)
		{
			// Rethrows here land in the inner catch. It turns a final Full into
			// NoMoreSpaceOnDeviceException, and other codes pass through unchanged.
			try
			{
				if (tryLeft > 0)
				{
					// Busy, Locked, Corrupt and Full are retried after a random 342-626 ms delay;
					// the upper bound of Next is exclusive. Callers pass 3, so there are up to 4
					// attempts in all. Other codes are rethrown at once.
					switch (ex.Result)
					{
						case SQLite3.Result.Busy:
						case SQLite3.Result.Locked:
						case SQLite3.Result.Corrupt:
						case SQLite3.Result.Full:
							// wait 342-626 ms
							await Task.Delay(_Random.Next(342, 627));
							return await ExecuteLocalInternalAsync(tryLeft - 1).ConfigureAwait(false);
					}

					throw;
				}

				throw;
			}
			catch (SQLiteException subEx)
			{
				if (subEx.Result == SQLite3.Result.Full)
				{
					// No more space on device
					throw new NoMoreSpaceOnDeviceException(subEx.Message, subEx);
				}

				throw;
			}
		}
		catch (Exception ex)
		{
			// Reached only for non-SQLite exceptions from the try body. Exceptions thrown in the
			// SQLite catch above skip this block.
			if (Debugger.IsAttached)
			{
				Debugger.Break();
			}

			throw;
		}
	}

	private async Task SaveLocalInternalAsync(string cacheKeyForUrl, T remote, int tryLeft)
	{
		try
		{
			using var _ = await _DbQueryAsyncLock.LockAsync().ConfigureAwait(false);
			await SaveLocalAsync(remote).ConfigureAwait(false);
		}
		catch (SQLiteException ex)
		{
			try
			{
				if (tryLeft > 0)
				{
					// Same retry rule as ExecuteLocalInternalAsync, but the delay ranges from 342
					// to 926 ms.
					switch (ex.Result)
					{
						case SQLite3.Result.Busy:
						case SQLite3.Result.Locked:
						case SQLite3.Result.Corrupt:
						case SQLite3.Result.Full:
							// wait 342-926 ms
							await Task.Delay(_Random.Next(342, 927));
							await SaveLocalInternalAsync(cacheKeyForUrl, remote, tryLeft - 1).ConfigureAwait(false);
							return;
					}

					throw;
				}

				throw;
			}
			catch (SQLiteException subEx)
			{
				// We throw original exception
				if (subEx.Result == SQLite3.Result.Full)
				{
					// No more space on device
					throw new NoMoreSpaceOnDeviceException(subEx.Message, subEx);
				}

				throw;
			}
		}
		catch (Exception ex)
		{
			// Reached only for non-SQLite exceptions from the save. SQLite failures skip this
			// block and leave the etag as it is.
			if (Debugger.IsAttached)
			{
				Debugger.Break();
			}

			// Clearing the etag makes the next remote call return a full response instead of not
			// modified, since nothing was stored to fall back on.
			await ClearEtagForUrlAsync(cacheKeyForUrl).ConfigureAwait(false);
			throw;
		}
	}

	public void ClearMemoryCacheForQuery()
	{
		Dictionary<string, object?> inMemoryCache;
		lock (InMemoryCaches)
		{
			inMemoryCache = GetInMemoryCacheForQuery(GetType());
		}

		// The key is built the same way as in ExecuteAsync, so only this instance's URL entry is
		// removed. Other entries of the same query type stay.
		var url = GetFormattedUrl();
		var cacheKeyForUrl = GetCacheKeyForUrl(url);
		
		lock (inMemoryCache)
		{
			if (inMemoryCache.TryGetValue(cacheKeyForUrl, out var memoryEntity))
			{
				inMemoryCache.Remove(cacheKeyForUrl);
			}
		}
	}

	public static Task ClearAllCacheAsync()
	{
		// Clears the memory caches of every query type, not just this one.
		lock (InMemoryCaches)
		{
			InMemoryCaches.Clear();
		}

		ClearAsync();

		// Podcast is the only table emptied here.
		return DbConnectionAsync.RunInTransactionAsync(conn =>
		{
			conn.DeleteAll<Domain.Podcast>();
		});
	}
}
