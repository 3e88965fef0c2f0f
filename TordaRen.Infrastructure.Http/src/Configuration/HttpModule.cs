/*
 * Registers the HTTP layer in an Autofac container. A Microsoft DI service collection first gets
 * the HttpClient defaults and the pipeline handlers, is then copied into Autofac with Populate,
 * and Autofac afterwards registers the singleton services that use them. Every HttpClient made
 * through IHttpClientFactory, under any name, gets the same timeout and the same Accept,
 * User-Agent and Device-Id headers, built from static values computed once when the type is first
 * used. The same device id string goes both into the request header and into the error log
 * metadata.
 */
using Autofac;
using DeviceId;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Net.Http.Headers;
using System.Threading.Channels;
using TordaRen.Infrastructure.Http.Url;
using TordaRen.Infrastructure.Http.Json;
using TordaRen.Infrastructure.Http.Extensions;
using TordaRen.Infrastructure.Http.WebServices;
using TordaRen.Contract.Request.Report;
using TordaRen.Infrastructure.Http.DataCenter;
using TordaRen.Infrastructure.Http.Caching;
using TordaRen.Infrastructure.Http.Authorization;
using TordaRen.Infrastructure.Http.Authorization.Refresh;
using TordaRen.Core.Interfaces.Http;
using TordaRen.Core.Interfaces.Http.WebApi;
using TordaRen.Core.Diagnostics;
using TordaRen.Infrastructure.Http.Connections;

namespace TordaRen.Infrastructure.Http.Configuration;

public sealed class HttpModule : Module
{
    public const int ApiVersion = 1;
    
    // A new DNS lookup happens only when the pooled connection is recreated.
    // Keeping this below client's TTL (e.g. 60s) lets each recreation pick up an up-to-date DNS.
    private static readonly TimeSpan HttpHandlerLifetime = TimeSpan.FromSeconds(45);
    
    private static readonly MediaTypeWithQualityHeaderValue ApplicationJson = new("application/json");
    private static readonly global::System.Net.Http.Headers.ProductInfoHeaderValue ProductVersionInfo = new(VersionInfo.ProductName, VersionInfo.Version);

    /// <summary>
    /// Built with the single-string constructor, which takes a User-Agent comment and so needs the
    /// surrounding parentheses; when no board name is found the interpolation inserts nothing,
    /// leaving the comment ending in a space.
    /// </summary>
    private static readonly global::System.Net.Http.Headers.ProductInfoHeaderValue OsInfoComment
        = new ($"({Environment.OSVersion.VersionString} {GetMotherBoardName()})");
    
    /// <summary>
    /// Combines machine, OS, user and application facts, plus processor id and board serial on
    /// Windows, into one string that is computed once per process.
    /// </summary>
    private static readonly string DeviceId = new global::DeviceId.DeviceIdBuilder()
        .AddMachineName()
        .AddOsVersion()
        .AddUserName().OnWindows(windows => windows.AddProcessorId().AddMotherboardSerialNumber())
        .AddApplicationName("TordaRen.Vpn")
        .AddApplicationDirectory()
        .AddDirectoryPathHash()
        .ToString();

    /// <summary>
    /// Queries WMI for the baseboard product and returns the first row's value. No rows, a null
    /// property or any exception, such as WMI being unavailable, yields null, so building the
    /// User-Agent comment does not fail here.
    /// </summary>
    private static string? GetMotherBoardName()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT Product FROM Win32_BaseBoard");
            foreach (var obj in searcher.Get())
            {
                return obj["Product"].ToString();
            }
            return null;
        }
        catch
        {
            return null;
        }   
    }

    protected override void Load(ContainerBuilder builder)
    {
        var services = new ServiceCollection();
        ConfigureHttpClient(services);
        AddPipelineBehaviors(services);
        // Populate runs before the Autofac registrations below, so where both register the same
        // service, the later Autofac registration is the default one resolved.
        builder.Populate(services);

        AddHttp(builder);
        AddConnections(builder);
        AddAuthorization(builder);

        builder.RegisterType<VpnPhaseContext>().AsImplementedInterfaces().SingleInstance();
        // The value is matched to the constructor parameter by the name deviceId, so renaming that
        // parameter leaves Autofac unable to supply the string.
        builder.RegisterType<ErrorLogMetadata>().AsSelf().SingleInstance()
            .WithParameter("deviceId", DeviceId);
        builder.RegisterType<ErrorLogReporter>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<DataCenterService>().AsImplementedInterfaces().SingleInstance();
        
        base.Load(builder);
    }

    private static void ConfigureHttpClient(IServiceCollection services)
    {
        // These defaults apply to every named client, including the rotating names used by
        // VpnAwareHttpClientFactory, so a fresh client name still gets the same headers and
        // timeout.
        services.AddHttpClient().ConfigureHttpClientDefaults(static b =>
        {
            b.SetHandlerLifetime(HttpHandlerLifetime).ConfigureHttpClient(static client =>
            {
                // HttpClient enforces this ten-second per-request limit itself; a slower call ends
                // in a cancellation exception.
                client.Timeout = TimeSpan.FromSeconds(10);
                client.DefaultRequestHeaders.Accept.Add(ApplicationJson);
                client.DefaultRequestHeaders.UserAgent.Add(ProductVersionInfo);
                client.DefaultRequestHeaders.UserAgent.Add(OsInfoComment);
                client.DefaultRequestHeaders.Add("Device-Id", DeviceId);
            });
        });
    }

    private static void AddAuthorization(ContainerBuilder builder)
    {
        builder.RegisterType<TokenService>().AsImplementedInterfaces().SingleInstance();
    }
    
    private static void AddHttp(ContainerBuilder builder)
    {
        builder.RegisterType<HttpJsonOptionsProvider>().As<IHttpJsonOptionsProvider>().SingleInstance();
        builder.RegisterType<CachingService>().As<ICachingService>().SingleInstance();
        builder.RegisterType<HttpRequestProcessor>().As<IHttpRequestProcessor>().SingleInstance();
        builder.RegisterType<PipeLine.CommandSender>().As<PipeLine.ICommandSender>().SingleInstance();
        builder.RegisterType<Url.UriBuilder>().As<IUriBuilder>().SingleInstance();
        builder.RegisterType<WebApiService>().As<IWebApiService>().SingleInstance();
        builder.RegisterType<WebInternalService>().As<IWebInternalService>().SingleInstance();
        builder.RegisterType<WebVpnSessionService>().As<IWebVpnSessionService>().SingleInstance();
        builder.RegisterType<WebTokenRefresher>().As<IWebTokenRefresher>().SingleInstance();
    }

    private static void AddConnections(ContainerBuilder builder)
    {
        builder.RegisterType<VpnAwareHttpClientFactory>().AsImplementedInterfaces().SingleInstance();
    }
    
    /// <summary>
    /// Each handler is a separate transient IHttpProcessorHandler registration, so resolving the
    /// collection yields them in exactly this order; moving a line changes that handler's position
    /// in the sequence.
    /// </summary>
    private static void AddPipelineBehaviors(IServiceCollection services)
    {
        services.AddHandler<PipeLine.ExceptionHandlingBehavior>();
        services.AddHandler<PipeLine.TimeoutCancellationBehavior>();
        services.AddHandler<PipeLine.VpnRequestLoggingBehavior>();
        services.AddHandler<PipeLine.CachingBehavior>();
        services.AddHandler<PipeLine.RetryBehavior>();
        services.AddHandler<PipeLine.HttpExceptionLoggingBehavior>();
        services.AddHandler<PipeLine.ApiGatewaySetterBehavior>();
        services.AddHandler<PipeLine.TokenRefreshBehavior>();
        services.AddHandler<PipeLine.AuthorizationHeaderBehavior>();
        services.AddHandler<PipeLine.RequestHeaderBehavior>();
        services.AddHandler<PipeLine.ResponseDeserializationBehavior>();
        services.AddHandler<PipeLine.HttpStatusGuardBehavior>();
        services.AddHandler<PipeLine.HttpRequestExecutor>();
        services.AddTransient<PipeLine.Headers.IRequestHeaderSetter, PipeLine.Headers.ConnectionCloseHeaderSetter>();
    }
}
