/*
 * The non-generic base lets one list hold keys for any message type. The generic subclass records
 * typeof(T) together with its callback.
 */
namespace Zenmetix.Vision.Model.Messaging;

public abstract class SubscriptionKey
{
    public Type? Message { get; protected set; }
}

public class SubscriptionKey<T> : SubscriptionKey
{
    public Action<T> Callback { get; }

    public SubscriptionKey(Action<T> callback)
    {
        Callback = callback;
        Message = typeof(T);
    }
}
