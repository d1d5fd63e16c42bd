using System.Reflection;

namespace Podcasts.Helpers.WeakSubscription
{
    /// <summary>
    /// A subscription to an event that does not keep the subscriber alive; disposing it unsubscribes
    /// </summary>
    public sealed class WeakEventSubscription<TSource, TEventArgs> : IDisposable where TSource : class
    {
        /// <summary>
        /// Source and target are held only weakly. The sole strong link is the source's invocation
        /// list holding _ourHandler, which keeps this subscription alive.
        /// </summary>
        private readonly WeakReference<TSource> _source;
        private readonly WeakReference _target;
        private readonly MethodInfo _method;
        private readonly EventInfo _eventInfo;
        private readonly Delegate _ourHandler;

        public WeakEventSubscription(TSource source, string eventName, EventHandler<TEventArgs> handler)
        {
            _source = new WeakReference<TSource>(source);
            // A static handler has no Target. It is then reached through _method alone and is
            // never dropped.
            _target = handler.Target is null ? null : new WeakReference(handler.Target);
            _method = handler.Method;
            _eventInfo = typeof(TSource).GetEvent(eventName) ?? throw new ArgumentException($"No event {eventName} on {typeof(TSource).Name}", nameof(eventName));
            // OnEvent's (object, TEventArgs) signature must fit the event's delegate type, or
            // CreateDelegate throws here.
            _ourHandler = Delegate.CreateDelegate(_eventInfo.EventHandlerType!, this, GetType().GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance)!);
            _eventInfo.AddEventHandler(source, _ourHandler);
        }

        /// <summary>
        /// Once the handler's target has been collected, the next event unsubscribes instead of
        /// calling it.
        /// </summary>
        private void OnEvent(object sender, TEventArgs args)
        {
            if (_target is null)
            {
                _method.Invoke(null, new[] { sender, args });
                return;
            }

            var target = _target.Target;
            if (target is null)
            {
                Dispose();
                return;
            }

            _method.Invoke(target, new[] { sender, args });
        }

        public void Dispose()
        {
            // If the source is already collected, its invocation list went with it, so there is
            // nothing to remove.
            if (_source.TryGetTarget(out var source))
            {
                _eventInfo.RemoveEventHandler(source, _ourHandler);
            }
        }
    }

    public static class WeakSubscriptionExtensions
    {
        public static WeakEventSubscription<TSource, TEventArgs> WeakSubscribe<TSource, TEventArgs>(this TSource source, string eventName, EventHandler<TEventArgs> handler) where TSource : class
            => new WeakEventSubscription<TSource, TEventArgs>(source, eventName, handler);

        public static WeakEventSubscription<TSource, EventArgs> WeakSubscribe<TSource>(this TSource source, string eventName, EventHandler<EventArgs> handler) where TSource : class
            => new WeakEventSubscription<TSource, EventArgs>(source, eventName, handler);
    }
}
