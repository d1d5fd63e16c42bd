/*
 * Keeps one instance per type in a static dictionary that all callers share. Subclasses add
 * instances through RegisterSingletonInternal, and the resolve methods read them back. Every read
 * and write is done under a lock on that dictionary.
 */
namespace Podcasts.Helpers
{
    /// <summary>
    /// A registry of the app's singleton services, one by type
    /// </summary>
    public class ServiceLocator
    {
        private static readonly Dictionary<Type, object> _Singletons = new Dictionary<Type, object>();

        protected static void RegisterSingletonInternal<T>(T implementation)
        {
            lock (_Singletons)
            {
                // The key is the static type T, not the runtime type of the instance, and
                // registering again for the same T replaces the earlier instance.
                _Singletons[typeof(T)] = implementation;
            }
        }

        public static T Resolve<T>()
        {
            // Throws when nothing is registered, whereas both TryResolve overloads return default.
            return TryResolve(out T service) ? service : throw new InvalidOperationException($"No {typeof(T).Name} registered");
        }

        public static T TryResolve<T>()
        {
            TryResolve(out T service);
            return service;
        }

        public static bool TryResolve<T>(out T service)
        {
            lock (_Singletons)
            {
                // A stored null is not a T, so it counts as not found, and so does any other value
                // that is not a T.
                var found = _Singletons.TryGetValue(typeof(T), out var value) && value is T;
                service = found ? (T)value : default;
                return found;
            }
        }
    }
}
