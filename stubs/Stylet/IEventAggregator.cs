// Stands in for the Stylet MVVM framework (not served by any registry here): IEventAggregator.
namespace Stylet
{
    /// <summary>
    /// Delivers published messages to the subscribers that handle them.
    /// </summary>
    public interface IEventAggregator
    {
        /// <summary>
        /// Subscribes the handler; it is held weakly.
        /// </summary>
        void Subscribe(IHandle handler);

        /// <summary>
        /// Delivers the message on the caller's thread to every IHandle&lt;T&gt; it fits.
        /// </summary>
        void Publish(object message);

        /// <summary>
        /// Delivers the message on the UI thread.
        /// </summary>
        void PublishOnUIThread(object message);
    }
}
