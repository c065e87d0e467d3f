/*
 * Keeps a lock-guarded list of typed subscription keys. Subscribe returns the key that Unsubscribe
 * later removes. Publish hands each message to the keys registered for its static type.
 */
namespace Zenmetix.Vision.Model.Messaging;

public class MessageHub : IMessageHub
{
    private readonly List<SubscriptionKey> _messageMap = [];
    private readonly Lock _lock = new();

    public IReadOnlyList<SubscriptionKey> MessageMap
    {
        get
        {
            using var scope = _lock.EnterScope();
            return new List<SubscriptionKey>(_messageMap);
        }
    }

    public SubscriptionKey<T> Subscribe<T>(Action<T> handler)
    {
        var key = new SubscriptionKey<T>(handler);
        using (_lock.EnterScope())
        {
            _messageMap.Add(key);
        }

        return key;
    }

    public void Unsubscribe(SubscriptionKey key)
    {
        using (_lock.EnterScope())
        {
            _messageMap.Remove(key);
        }
    }

    public void Publish<T>(T message)
    {
        SubscriptionKey[] subscribersOfMessage;
        using (_lock.EnterScope())
        {
            // Matching compares against typeof(T), the compile-time type, so a derived message
            // published as its own type skips handlers of the base type. Callbacks run after the
            // lock is released.
            subscribersOfMessage = _messageMap.Where(key => key.Message == typeof(T)).ToArray();
        }

        foreach (var subscriber in subscribersOfMessage)
        {
            ((SubscriptionKey<T>)subscriber).Callback(message);
        }
    }
}
