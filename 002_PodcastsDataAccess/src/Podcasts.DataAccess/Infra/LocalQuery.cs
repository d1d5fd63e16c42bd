/*
 * Base for queries answered only from local storage. The constructor switches off remote reading,
 * ETag handling, the memory cache and persistent-cache writes, and keeps cache reads on.
 */
namespace Podcasts.DataAccess.Infra
{
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// For API that may not be done on the main thread. 
    /// </summary>
    /// <typeparam name="T">Data model type</typeparam>
    public abstract class LocalQuery<T> : StandardQueryBase<T> where T : class, new()
    {
        protected LocalQuery()
        {
            DisableReadFromCache = false;
            DisableEtagManagement = true;
            DisableMemoryCache = true;
            DisableRemoteReading = true;
            DisableWriteToPersistentCache = true;
        }

        /// <summary>
        /// Breaks into an attached debugger to flag the call, then returns a default-constructed T
        /// so callers still get a non-null value.
        /// </summary>
        protected override Task<T> ExecuteRemoteAsync(CancellationToken cancellationToken)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
            
            return Task.FromResult(new T());
        }

        /// <summary>
        /// Nothing is persisted; the completed task only satisfies the override.
        /// </summary>
        protected override Task SaveLocalAsync(T toSave)
        {
            return Task.FromResult(true);
        }
    }
}
