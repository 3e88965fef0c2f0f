/*
 * Sends a messenger message from a thread-pool thread, so recipients run off the caller's thread
 * and the call returns without waiting for them.
 */
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.Core.Extensions;

public static class MessengerExtensions
{
    public static void SendOnBackgroundThread<TMessage>(this IMessenger messenger, TMessage message)
        where TMessage : class
    {
        ThreadPool.QueueUserWorkItem(static state =>
        {
            IMessengerExtensions.Send(state.Item1, state.Item2);
        }, (messenger, message), false);
    }
}
