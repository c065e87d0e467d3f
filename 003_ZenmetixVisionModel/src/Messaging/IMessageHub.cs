/*
 * Typed publish-subscribe hub; Subscribe returns the key later passed to Unsubscribe.
 */
using System;

namespace Zenmetix.Vision.Model.Messaging;

public interface IMessageHub
{
    SubscriptionKey<TMessage> Subscribe<TMessage>(Action<TMessage> handler);

    void Unsubscribe(SubscriptionKey key);

    void Publish<TMessage>(TMessage message);
}
