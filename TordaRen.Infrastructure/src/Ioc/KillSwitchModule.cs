/*
 * Registers the kill switch re-enable handler, settings manager and client with Autofac as single
 * instances. Every consumer therefore shares one settings manager, and its temporary-disable flag
 * persists between calls.
 */
using Autofac;
using TordaRen.Core.Interfaces.KillSwitch;
using TordaRen.Infrastructure.Services.KillSwitch;

namespace TordaRen.Infrastructure.Ioc;

public class KillSwitchModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<KillSwitchReEnableHandler>()
            .AsImplementedInterfaces()
            .SingleInstance();

        builder.RegisterType<KillSwitchSettingsManager>()
            .As<IKillSwitchSettingsManager>()
            .SingleInstance();

        builder.RegisterType<KillSwitchClient>()
            .AsSelf()
            .SingleInstance();
    }
}
