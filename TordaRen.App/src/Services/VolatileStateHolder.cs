/*
 * Holds session state in memory and announces each change. Every property setter goes through Set,
 * which stores the value only if it differs from the current one and then sends a
 * VolatileStateChangedMessage naming the property.
 */
using CommunityToolkit.Mvvm.Messaging;
using TordaRen.Contract.Messages;
using TordaRen.Contract.Entities.User;
using TordaRen.Core.Extensions;
using TordaRen.Core.Interfaces.State;

namespace TordaRen.App.Services;

public sealed class VolatileStateHolder : IVolatileStateHolder
{
    private readonly IMessenger _messenger;

    public VolatileStateHolder(IMessenger messenger)
    {
        _messenger = messenger;
        // Email starts empty instead of null, so readers never get null before it is first set.
        _email = string.Empty;
    }

    private bool _hasActiveSubscription;
    public bool HasActiveSubscription
    {
        get => _hasActiveSubscription;
        set => Set(ref _hasActiveSubscription, value);
    }

    private DateTime _subscriptionExpiredTime;
    public DateTime SubscriptionExpiredTime
    {
        get => _subscriptionExpiredTime;
        set => Set(ref _subscriptionExpiredTime, value);
    }

    private PurchaseChannel _purchaseChannel;
    public PurchaseChannel PurchaseChannel
    {
        get => _purchaseChannel;
        set => Set(ref _purchaseChannel, value);
    }

    private string _email;

    /// <inheritdoc cref="IVolatileStateHolder.Email" />
    public string Email
    {
        get => _email;
        set => Set(ref _email, value);
    }

    private bool _isRecurring;
    public bool IsRecurring
    {
        get => _isRecurring;
        set => Set(ref _isRecurring, value);
    }
    
    /// <summary>
    /// CallerMemberName fills propertyName with the calling property's name. For example, setting
    /// IsRecurring from false to true sends a message named "IsRecurring", while setting it to true
    /// again sends nothing.
    /// </summary>
    private void Set<T>(ref T location, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        if (!EqualityComparer<T>.Default.Equals(location, value))
        {
            location = value;
            _messenger.SendOnBackgroundThread(new VolatileStateChangedMessage(propertyName));
        }
    }
}
