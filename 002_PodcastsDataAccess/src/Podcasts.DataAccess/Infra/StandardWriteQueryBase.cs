/*
 * Base for write queries: its constructor sets the inherited flags so that, of the five it
 * touches, only reading from cache stays enabled.
 */
namespace Podcasts.DataAccess.Infra;

public abstract class StandardWriteQueryBase<T> : StandardQueryBase<T> where T : class, new()
{
    protected StandardWriteQueryBase()
    {
        // Derived constructors run after this one, so any flag they assign overrides the value set
        // here.
        DisableWriteToPersistentCache = true;
        DisableReadFromCache = false;
        DisableMemoryCache = true;
        DisableEtagManagement = true;
        DisableRemoteReading = true;
    }

    protected override Task<T> ExecuteRemoteAsync(CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    protected override Task SaveLocalAsync(T toSave)
    {
        throw new NotImplementedException();
    }
}
