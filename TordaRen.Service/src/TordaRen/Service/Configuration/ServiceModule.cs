/*
 * Wires the service's components into an Autofac container: a JSON-file settings store in the
 * service data directory, the settings manager, a shared messenger, the gRPC endpoints, the VPN
 * connection watcher and server IP store, and the kill switch, update, statistics and
 * crash-reporting services. Each type registered directly here is SingleInstance, so everything
 * that resolves it shares one object per container. Types marked AutoActivate are created as soon
 * as the container is built. The others are built only when something depends on them. The RAS
 * module's registrations are added partway through.
 */
using Autofac;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using TordaRen.Common.AppPaths;
using TordaRen.Core.Diagnostics;
using TordaRen.Core.Interfaces.Times;
using TordaRen.Core.Logging;
using TordaRen.Core.Settings;
using TordaRen.Core.Settings.Json;
using TordaRen.Core.Times;
using TordaRen.Ras.Infrastructure.Autofac;
using TordaRen.Service.Interfaces.KillSwitch;
using TordaRen.Service.Interfaces.Update;
using TordaRen.Service.Services;
using TordaRen.Service.Services.Connection;
using TordaRen.Service.Services.KillSwitch;
using TordaRen.Service.Services.Service;
using TordaRen.Service.Services.Statistics;
using TordaRen.Service.Services.Update;
using TordaRen.Service.Services.Vpn;
using TordaRen.Service.Settings;
using TordaRen.VPN.Core.Interfaces.Connection;
using TordaRen.VPN.Core.Services;

namespace TordaRen.Service.Configuration
{
	public class ServiceModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			// The same path string is handed to the settings storage constructor below.
			var settingsPath = Path.Combine(ServicePaths.DataDirectoryPath, "service-settings.json");

			// TypedParameter matches by type, so settingsPath is supplied to the storage's
			// string-typed constructor parameter.
			builder.RegisterType<JsonFileSettingStorage>()
				.AsImplementedInterfaces()
				.WithParameter(TypedParameter.From(settingsPath))
				.SingleInstance();

			builder.RegisterType<ServiceSettingManager>()
				.As<IServiceSettingManager>()
				.SingleInstance();

			builder.RegisterType<AppPathsProvider>()
				.AsImplementedInterfaces()
				.SingleInstance();

			// A single existing messenger instance is given to every component that takes
			// IMessenger.
			builder.RegisterInstance<IMessenger>(WeakReferenceMessenger.Default);

			builder.RegisterType<ServiceSettingsGrpc>()
				.AutoActivate()
				.SingleInstance();

			builder.RegisterType<ServiceChannelStatusManagerGrpc>()
				.AutoActivate()
				.SingleInstance();

			// Besides being auto-activated, this endpoint is also registered under its interfaces,
			// so other components can take it as a dependency.
			builder.RegisterType<VpnConnectionProxyGrpc>()
				.AutoActivate()
				.AsImplementedInterfaces()
				.SingleInstance();

			builder.RegisterType<VpnConnectionService>()
				.AsImplementedInterfaces()
				.SingleInstance();

			builder.RegisterType<VpnAdapterConnectionWatcher>()
				.AsImplementedInterfaces()
				.AutoActivate()
				.SingleInstance();

			builder.RegisterType<VpnConnectionsServerIpStore>()
				.AsImplementedInterfaces()
				.AutoActivate()
				.SingleInstance();

			builder.RegisterType<CrashReportSettingsServiceGrps>()
				.AsImplementedInterfaces()
				.AutoActivate()
				.SingleInstance();

			builder.RegisterModule<RasModule>();

			builder.RegisterType<KillSwitchGrpc>()
				.AutoActivate()
				.SingleInstance();

			builder.RegisterType<KillSwitchService>()
				.AsImplementedInterfaces()
				.SingleInstance();

			builder.RegisterType<UpdateControllerProxyGrpc>()
				.AutoActivate()
				.SingleInstance();

			builder.RegisterType<UpdateExecutorService>()
				.AsImplementedInterfaces()
				.SingleInstance();

			builder.RegisterType<ConnectionStatisticsControllerProxyGrpc>()
				.AutoActivate()
				.SingleInstance();

			builder.RegisterType<ConnectionStatisticsStorage>()
				.AsImplementedInterfaces()
				.AutoActivate()
				.SingleInstance();

			builder.RegisterType<SentryIntegration>()
				.AsSelf()
				.SingleInstance();

			builder.Register(ctx =>
				{
					var logger = ctx.Resolve<ILogger<SentryCrashReporter>>();
					var settingsManager = ctx.Resolve<IServiceSettingManager>();
					// The lambda reads SendCrashReports each time it is invoked, so a setting
					// changed after the reporter is created still takes effect.
					return new SentryCrashReporter(
						logger,
						() => settingsManager.SendCrashReports);
				})
				.As<TordaRen.Core.Interfaces.Diagnostics.ICrashReporter>()
				.SingleInstance();

			base.Load(builder);
		}
	}
}
