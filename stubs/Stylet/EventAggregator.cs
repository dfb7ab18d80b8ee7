// Stands in for the Stylet MVVM framework (not served by any registry here): the event aggregator.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stylet
{
    /// <summary>
    /// Event aggregator holding its subscribers weakly, so a subscriber that never unsubscribes can
    /// still be collected.
    /// </summary>
    internal class EventAggregator : IEventAggregator
    {
        private readonly List<WeakReference<IHandle>> handlers = new List<WeakReference<IHandle>>();
        private readonly object sync = new object();

        public void Subscribe(IHandle handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }
            lock (sync)
            {
                if (!AliveHandlers().Contains(handler))
                {
                    handlers.Add(new WeakReference<IHandle>(handler));
                }
            }
        }

        public void Publish(object message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }
            List<IHandle> alive;
            lock (sync)
            {
                alive = AliveHandlers();
            }
            foreach (IHandle handler in alive)
            {
                foreach (Type handleType in handler.GetType().GetInterfaces())
                {
                    if (handleType.IsGenericType && handleType.GetGenericTypeDefinition() == typeof(IHandle<>)
                        && handleType.GetGenericArguments()[0].IsInstanceOfType(message))
                    {
                        Invoker.Run(() => handleType.GetMethod("Handle").Invoke(handler, new[] { message }));
                    }
                }
            }
        }

        public void PublishOnUIThread(object message)
        {
            Execute.OnUIThread(() => Publish(message));
        }

        /// <summary>
        /// The living subscribers in subscription order; drops the collected ones. Call under the lock.
        /// </summary>
        private List<IHandle> AliveHandlers()
        {
            List<IHandle> alive = new List<IHandle>();
            handlers.RemoveAll(reference =>
            {
                if (reference.TryGetTarget(out IHandle handler))
                {
                    alive.Add(handler);
                    return false;
                }
                return true;
            });
            return alive;
        }
    }
}
