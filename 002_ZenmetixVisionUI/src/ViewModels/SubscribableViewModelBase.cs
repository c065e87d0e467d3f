/*
 * Keeps the key from each message-hub subscription that a derived view model makes, so that
 * DeRegisterLifetimeSubscription can later unsubscribe all of them in one pass.
 */
using System;
using System.Collections.Generic;
using Zenmetix.Vision.Model.Messaging;
using Prism.Navigation;

namespace Zenmetix.Vision.UI.ViewModels;

public abstract class SubscribableViewModelBase : ViewModelBase
{
    private readonly IList<SubscriptionKey> _subscriptionKeys;

    protected IMessageHub MessageHub { get; }
    protected SubscribableViewModelBase(IMessageHub messagingHub)
    {
        _subscriptionKeys = new List<SubscriptionKey>();
        MessageHub = messagingHub;
    }

    /// <summary>
    /// The navigation parameters are not read, and only the stored keys decide what gets
    /// unsubscribed.
    /// </summary>
    public void DeRegisterLifetimeSubscription(INavigationParameters parameters)
    {
        foreach (var key in _subscriptionKeys)
        {
            MessageHub.Unsubscribe(key);
        }
    }
    protected void RegisterLifetimeSubscription<TMessage>(Action<TMessage> action)
    {
        _subscriptionKeys.Add(MessageHub.Subscribe(action));
    }
}
