// Stand-in for the backend web API, which can't be had here: a small ASP.NET Core server bound to
// 127.0.0.1 that serves the calls the app makes and works from each request. Users sign in through
// POST /portal/sign-in (in place of the web portal) and the app exchanges the code it gets; access
// tokens are signed JWTs checked on every authorized call; connect calls hand out the credentials
// of the local IKEv2 test server (stubs/strongswan); the update manifest is built from the
// configured installer file. The API is served over HTTPS on each of HttpsPorts (each one an API
// gateway) with a certificate made at start; the push channel (/ws) and the update files are also
// served over plain HTTP on HttpPort.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace TordaRen.Backend.Stub;

public static class StubBackend
{
    public static WebApplication Create(string[] args, Action<BackendOptions>? configure = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        var options = builder.Configuration.GetSection("Backend").Get<BackendOptions>() ?? new BackendOptions();
        configure?.Invoke(options);

        var certificate = CreateCertificate(options.Host);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            var address = IPAddress.Parse(options.Host);
            foreach (var port in options.HttpsPorts)
            {
                kestrel.Listen(address, port, listen => listen.UseHttps(certificate));
            }

            kestrel.Listen(address, options.HttpPort);
        });
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton(certificate);
        builder.Services.AddSingleton<BackendState>();

        var app = builder.Build();
        app.UseWebSockets();
        MapPortal(app);
        MapApi(app.MapGroup("/v1"), app);
        MapPushChannel(app);
        MapUpdates(app, options);
        // A connectivity-check endpoint, for runs where the app's probes point at this machine.
        app.MapGet("/generate_204", () => Results.NoContent());
        return app;
    }

    /// <summary>
    /// The HTTPS authorities this server listens on: the API gateways.
    /// </summary>
    public static string[] Gateways(IServer server) => server.Features.Get<IServerAddressesFeature>()!.Addresses
        .Select(a => new Uri(a))
        .Where(u => u.Scheme == Uri.UriSchemeHttps)
        .Select(u => u.Authority)
        .ToArray();

    private static void MapPortal(WebApplication app)
    {
        // In place of the portal's sign-in page: the link it would open in the app.
        app.MapPost("/portal/sign-in", (SignInRequest request, BackendState state) =>
            state.SignIn(request.Email, request.Password) is { } code
                ? Results.Json(new { link = $"tordaren://login?exchange_token={code}" })
                : Error(HttpStatusCode.Unauthorized, "invalid_credentials", "Wrong e-mail or password"));
    }

    private static void MapApi(RouteGroupBuilder api, WebApplication app)
    {
        var options = app.Services.GetRequiredService<BackendOptions>();
        var state = app.Services.GetRequiredService<BackendState>();

        api.MapPost("/token", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            return state.ExchangeCode((string?)body?["auth_code"] ?? string.Empty) is { } tokens
                ? Data(new { access_token = tokens.Access, refresh_token = tokens.Refresh })
                : Error(HttpStatusCode.BadRequest, "invalid_auth_code", "The sign-in code is unknown or spent");
        });

        api.MapPost("/token/refresh", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            return state.Refresh((string?)body?["refresh_token"] ?? string.Empty) is { } tokens
                ? Data(new { access_token = tokens.Access, refresh_token = tokens.Refresh })
                : Error(HttpStatusCode.Unauthorized, "invalid_refresh_token", "The refresh token is unknown or spent");
        });

        api.MapPost("/logout", Authorized((session, _) =>
        {
            state.EndSession(session);
            return Task.FromResult(Results.Ok());
        }));

        api.MapGet("/cities", (HttpContext context) => Data(options.Cities.Select(c => new
        {
            country = c.Country,
            country_code = c.CountryCode,
            city = c.City,
            code = c.Code,
            coordinates = new { lat = c.Lat, lon = c.Lon },
            @private = false,
            api_gateways = Gateways(app.Services.GetRequiredService<IServer>()),
        })));

        api.MapGet("/api-gateways", Authorized((_, _) =>
            Task.FromResult(Data(Gateways(app.Services.GetRequiredService<IServer>())))));

        api.MapGet("/countries/availability", () => Data(options.Cities
            .GroupBy(c => c.CountryCode)
            .Select(g => new
            {
                name = g.First().Country,
                alpha2 = g.First().Alpha2,
                alpha3 = g.Key,
                is_available_login = true,
                is_available_registration = true,
            })));

        api.MapGet("/my-ip", Authorized((_, context) =>
            Task.FromResult(Data(new { ip = context.Connection.RemoteIpAddress?.ToString() }))));

        api.MapGet("/state", Authorized((session, context) =>
        {
            var account = session.Account;
            var city = options.Cities.FirstOrDefault(c => c.Code == account.TunnelSessions.LastOrDefault(t => t.EndUtc is null)?.CityCode);
            return Task.FromResult(Data(new
            {
                city = city?.City ?? string.Empty,
                coordinates = new { lat = city?.Lat ?? 0, lon = city?.Lon ?? 0 },
                country = city?.Country ?? string.Empty,
                has_active_subscription = account.HasActiveSubscription,
                is_2fa_enabled = false,
                ip = context.Connection.RemoteIpAddress?.ToString(),
                subscription_info = new
                {
                    max_connection = account.HasActiveSubscription ? 5 : 0,
                    subscription_exp_date = account.PaidUntilUtc ?? DateTime.MinValue,
                    is_recurring = false,
                    status = account.HasActiveSubscription ? "Active" : account.PaidUntilUtc is null ? "None" : "Expired",
                    purchase_channel = "Web",
                    trial_period_until = (DateTime?)null,
                },
                referral_link = $"{options.PortalBaseUrl}/referral/{Uri.EscapeDataString(account.Email)}",
                is_test = account.IsTest,
            }));
        }));

        api.MapGet("/statistics", Authorized((session, context) =>
        {
            var offset = TimeSpan.FromSeconds(double.TryParse(context.Request.Query["tz_offset"], out var seconds) ? seconds : 0);
            var today = DateOnly.FromDateTime(DateTime.UtcNow + offset);
            var sessions = session.Account.TunnelSessions
                .Select(t => (Day: DateOnly.FromDateTime(t.StartUtc + offset), Seconds: (int)((t.EndUtc ?? DateTime.UtcNow) - t.StartUtc).TotalSeconds))
                .Where(t => t.Day > today.AddDays(-7))
                .ToList();
            var daily = Enumerable.Range(0, 7).Select(i => today.AddDays(i - 6)).Select(day => new
            {
                day = day.ToString("yyyy-MM-dd"),
                downloaded_bytes = 0L,
                sessions_time = sessions.Where(s => s.Day == day).Sum(s => s.Seconds),
                uploaded_bytes = 0L,
            }).ToArray();
            return Task.FromResult(Data(new
            {
                last_week_daily = daily,
                last_week_session_time = sessions.Sum(s => s.Seconds),
                longest_session_time = sessions.Count == 0 ? 0 : sessions.Max(s => s.Seconds),
            }));
        }));

        api.MapGet("/private-links/{type}", Authorized((session, context) => Task.FromResult(
            (string?)context.Request.RouteValues["type"] switch
            {
                "pricing" => Data(new { link = "/pricing" }),
                "two_factor_auth_setup" => Data(new { link = "/account/security/two-factor" }),
                _ => Error(HttpStatusCode.NotFound, "unknown_link", "No such private link"),
            })));

        api.MapPost("/issue-reports", (HttpRequest request) => ReadReport(request, "issue", state, "email", "type", "message"));
        api.MapPost("/feature-suggestions", (HttpRequest request) => ReadReport(request, "feature", state, "email", "message"));

        // The check-IP popup reports which site the user opened to check the address.
        api.MapPost("/register-action/use/{site}", Authorized(async (session, context) =>
        {
            var body = await context.Request.ReadFromJsonAsync<Dictionary<string, string>>() ?? [];
            body["kind"] = "check-ip:" + context.Request.RouteValues["site"];
            body["email"] = session.Account.Email;
            state.Reports.Enqueue(body);
            return Results.Ok();
        }));

        api.MapPost("/account/delete-request", Authorized(async (session, _) =>
        {
            await state.RequestDeletion(session);
            return Results.Ok();
        }));

        api.MapPost("/connect", Authorized((session, context) => Connect(session, context, "connect", options, state)));
        api.MapPost("/reconnect", Authorized((session, context) => Connect(session, context, "reconnect", options, state)));
        api.MapPost("/switch", Authorized((session, context) => Connect(session, context, "switch", options, state)));

        api.MapPost("/disconnect", Authorized((session, _) =>
        {
            session.Account.EndTunnelSessions();
            return Task.FromResult(Results.Ok());
        }));

        api.MapGet("/vpn-detected", Authorized((session, _) =>
        {
            app.Logger.LogInformation("Another VPN reported on a device of {Email}", session.Account.Email);
            return Task.FromResult(Results.Ok());
        }));

        Func<HttpContext, Task<IResult>> Authorized(Func<BackendState.Session, HttpContext, Task<IResult>> handler) =>
            context => state.Authenticate(context.Request.Headers.Authorization.ToString()) is { } session
                ? handler(session, context)
                : Task.FromResult(Error(HttpStatusCode.Unauthorized, "unauthorized", "Access token missing, expired or revoked"));
    }

    private static async Task<IResult> Connect(BackendState.Session session, HttpContext context, string operation,
        BackendOptions options, BackendState state)
    {
        if (state.UnavailableGateways.ContainsKey(context.Request.Host.Value!))
        {
            return Error(HttpStatusCode.Conflict,
                "server_not_available", "No VPN server is available through this gateway");
        }

        if (!session.Account.HasActiveSubscription)
        {
            return Error(HttpStatusCode.PaymentRequired, "subscription_required", "An active subscription is required");
        }

        var body = await JsonNode.ParseAsync(context.Request.Body);
        var cityCode = (string?)body?["city_code"];
        var countryCode = (string?)body?["country_code"];
        var city = cityCode is not null
            ? options.Cities.FirstOrDefault(c => c.Code == cityCode)
            : options.Cities.FirstOrDefault(c => countryCode is null || c.CountryCode == countryCode || c.Alpha2 == countryCode);
        if (city is null)
        {
            return Error(HttpStatusCode.NotFound, "invalid_server", $"No server in {cityCode ?? countryCode}");
        }

        // A reconnect or switch ends the session it replaces.
        session.Account.EndTunnelSessions();

        session.Account.TunnelSessions.Add(new BackendState.TunnelSession(city.Code, DateTime.UtcNow));
        context.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Connect")
            .LogInformation("{Operation} {Email} to {City}", operation, session.Account.Email, city.Code);
        return Data(new
        {
            city = city.City,
            city_code = city.Code,
            userName = options.Tunnel.UserName,
            password = options.Tunnel.Password,
            servers = options.Tunnel.Servers.Select(s => new { ip = s.Ip, domain = s.Domain }),
        });
    }

    private static async Task<IResult> ReadReport(HttpRequest request, string kind, BackendState state, params string[] required)
    {
        var form = await request.ReadFormAsync();
        var missing = required.Where(f => string.IsNullOrWhiteSpace(form[f])).ToArray();
        if (missing.Length > 0)
        {
            return Error(HttpStatusCode.UnprocessableEntity, "validation_failed", $"Missing: {string.Join(", ", missing)}");
        }

        var report = form.ToDictionary(f => f.Key, f => f.Value.ToString());
        report["kind"] = kind;
        report["files"] = string.Join(", ", form.Files.Select(f => $"{f.FileName} ({f.Length} bytes)"));
        state.Reports.Enqueue(report);
        return Results.Ok();
    }

    private static void MapPushChannel(WebApplication app)
    {
        app.Map("/ws", async (HttpContext context, BackendState state) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                return Results.BadRequest();
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[8192];
            // The first frame carries the access token.
            var first = await socket.ReceiveAsync(buffer, context.RequestAborted);
            var token = first.MessageType == WebSocketMessageType.Text
                ? (string?)JsonNode.Parse(buffer.AsSpan(0, first.Count))?["access_token"]
                : null;
            if (token is null || state.ValidateAccessToken(token) is not { } session)
            {
                await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "unauthorized", CancellationToken.None);
                return Results.Empty;
            }

            state.AddSocket(session.Account, socket);
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    }
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException)
            {
                // The client went away.
            }
            finally
            {
                state.RemoveSocket(session.Account, socket);
            }

            return Results.Empty;
        });
    }

    private static void MapUpdates(WebApplication app, BackendOptions options)
    {
        var update = options.Update;
        app.MapGet("/update/manifest.json", async (HttpContext context) =>
        {
            var manifest = new JsonObject();
            if (File.Exists(update.FilePath) && Version.TryParse(update.Version, out var version))
            {
                await using var file = File.OpenRead(update.FilePath);
                manifest[update.Channel] = new JsonObject
                {
                    ["Version"] = version.ToString(),
                    ["MinSupportedVersion"] = Version.TryParse(update.MinSupportedVersion, out var min) ? min.ToString() : "0.0",
                    ["DownloadUrl"] = $"{context.Request.Scheme}://{context.Request.Host}/update/files/{Uri.EscapeDataString(Path.GetFileName(update.FilePath))}",
                    ["Checksum"] = Convert.ToHexStringLower(await SHA512.HashDataAsync(file)),
                };
            }

            return Results.Json(manifest);
        });

        app.MapMethods("/update/files/{name}", [HttpMethods.Get, HttpMethods.Head], (string name) =>
            File.Exists(update.FilePath) && name == Path.GetFileName(update.FilePath)
                ? Results.File(update.FilePath, "application/octet-stream", name)
                : Results.NotFound());
    }

    private static IResult Data(object data) => Results.Json(new { data, message = "ok" });

    private static IResult Error(HttpStatusCode status, string code, string message)
        => Results.Json(new { code, message }, statusCode: (int)status);

    private static X509Certificate2 CreateCertificate(string host)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Parse(host));
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
    }

    private sealed record SignInRequest(string Email, string Password);
}
