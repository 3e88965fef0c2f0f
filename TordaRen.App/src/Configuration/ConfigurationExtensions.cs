/*
 * Adds an Autofac activation hook. Each newly activated instance that implements any closed
 * IRecipient<T> is registered with the container's IMessenger for all its message types.
 */
using System.Linq;
using Autofac;
using Autofac.Builder;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.Configuration;

public static class ConfigurationExtensions
{
    /// <summary>
    /// Registers each activated instance that implements <see cref="IRecipient{TMessage}"/> with the
    /// container's <see cref="IMessenger"/>.
    /// </summary>
    public static void SubscribeOnEventsWhenActivating<TLimit, TActivatorData, TRegistrationStyle>(
        this IRegistrationBuilder<TLimit, TActivatorData, TRegistrationStyle> registrationBuilder)
    {
        registrationBuilder.OnActivated(args =>
        {
            var instance = args.Instance;
            if (instance is null)
            {
                return;
            }

            // Each interface the type implements is reduced to its open generic definition and
            // compared with IRecipient<>, so any message type argument matches.
            var isRecipient = instance.GetType().GetInterfaces()
                .Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRecipient<>));
            if (isRecipient)
            {
                args.Context.Resolve<IMessenger>().RegisterAll(instance);
            }
        });
    }
}
