// Stands in for the Stylet MVVM framework (not served by any registry here): IHandle.
namespace Stylet
{
    /// <summary>
    /// Marker of the event aggregator's subscribers.
    /// </summary>
    public interface IHandle
    {
    }

    /// <summary>
    /// Subscriber that receives the published messages of type T.
    /// </summary>
    public interface IHandle<in T> : IHandle
    {
        void Handle(T message);
    }
}
