// Stand-in for the backend web API: accounts, sign-in codes, sessions, tunnel sessions and the push
// channel, kept in memory for the life of the process.
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Net.WebSockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.IdentityModel.Tokens;

namespace TordaRen.Backend.Stub;

public sealed class BackendState
{
    private readonly BackendOptions _options;
    private readonly SymmetricSecurityKey _signingKey = new(RandomNumberGenerator.GetBytes(32));
    private readonly JwtSecurityTokenHandler _tokenHandler = new() { MapInboundClaims = false };
    private readonly ConcurrentDictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> _exchangeCodes = new();
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly ConcurrentDictionary<string, string> _refreshTokens = new();

    public BackendState(BackendOptions options)
    {
        _options = options;
        foreach (var user in options.Users)
        {
            _accounts[user.Email] = new Account(user.Email, user.Password) { IsTest = user.IsTest };
        }

        UnavailableGateways = new ConcurrentDictionary<string, bool>(options.UnavailableGateways.ToDictionary(g => g, _ => true));
    }

    /// <summary>
    /// Gateways whose connect calls answer server_not_available.
    /// </summary>
    public ConcurrentDictionary<string, bool> UnavailableGateways { get; }

    public ConcurrentQueue<IReadOnlyDictionary<string, string>> Reports { get; } = new();

    /// <summary>
    /// Subscriptions start unpaid; only a caller in this process (a test) changes them here.
    /// The account's open push channels are told.
    /// </summary>
    public Task SetSubscription(string email, DateTime? paidUntilUtc)
    {
        var account = _accounts[email];
        account.PaidUntilUtc = paidUntilUtc;
        return account.HasActiveSubscription
            ? Push(account, "subscription_payment", new { max_connection = 5, end_date = paidUntilUtc })
            : Push(account, "subscription_expired", new { });
    }

    public string? SignIn(string email, string password)
    {
        if (!_accounts.TryGetValue(email, out var account) || account.Password != password || account.DeletionRequested)
        {
            return null;
        }

        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _exchangeCodes[code] = account.Email;
        return code;
    }

    /// <summary>
    /// A code is good for one exchange.
    /// </summary>
    public (string Access, string Refresh)? ExchangeCode(string code)
    {
        if (!_exchangeCodes.TryRemove(code, out var email))
        {
            return null;
        }

        var session = new Session(Guid.NewGuid().ToString("N"), _accounts[email]);
        _sessions[session.Id] = session;
        return IssueTokens(session);
    }

    /// <summary>
    /// Refresh tokens rotate: the one presented is spent.
    /// </summary>
    public (string Access, string Refresh)? Refresh(string refreshToken)
    {
        if (!_refreshTokens.TryRemove(refreshToken, out var sessionId)
            || !_sessions.TryGetValue(sessionId, out var session) || !session.Active)
        {
            return null;
        }

        return IssueTokens(session);
    }

    public Session? Authenticate(string? authorizationHeader)
    {
        const string scheme = "Bearer ";
        if (authorizationHeader is null || !authorizationHeader.StartsWith(scheme, StringComparison.Ordinal))
        {
            return null;
        }

        return ValidateAccessToken(authorizationHeader[scheme.Length..]);
    }

    public Session? ValidateAccessToken(string accessToken)
    {
        try
        {
            var principal = _tokenHandler.ValidateToken(accessToken, new TokenValidationParameters
            {
                ValidateIssuer = false,
                ValidateAudience = false,
                IssuerSigningKey = _signingKey,
                ClockSkew = TimeSpan.Zero,
            }, out _);
            var sessionId = principal.FindFirst("sid")?.Value;
            return sessionId is not null && _sessions.TryGetValue(sessionId, out var session) && session.Active ? session : null;
        }
        catch (Exception e) when (e is SecurityTokenException or ArgumentException)
        {
            return null;
        }
    }

    public void EndSession(Session session) => session.Active = false;

    public Task RequestDeletion(Session session)
    {
        session.Account.DeletionRequested = true;
        foreach (var other in _sessions.Values.Where(s => s.Account == session.Account))
        {
            other.Active = false;
        }

        return Push(session.Account, "logout", new { });
    }

    public void AddSocket(Account account, WebSocket socket) => account.Sockets[socket] = true;

    public void RemoveSocket(Account account, WebSocket socket) => account.Sockets.TryRemove(socket, out _);

    private (string Access, string Refresh) IssueTokens(Session session)
    {
        var now = DateTimeOffset.UtcNow;
        var lifetime = _options.AccessTokenLifetime;
        var refreshAt = now + lifetime * 2 / 3;
        var token = new JwtSecurityToken(
            claims:
            [
                new Claim("sub", session.Account.Email),
                new Claim("email", session.Account.Email),
                new Claim("sid", session.Id),
                new Claim("refresh_at", refreshAt.ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64),
            ],
            notBefore: now.UtcDateTime,
            expires: (now + lifetime).UtcDateTime,
            signingCredentials: new SigningCredentials(_signingKey, SecurityAlgorithms.HmacSha256));

        var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _refreshTokens[refresh] = session.Id;
        return (_tokenHandler.WriteToken(token), refresh);
    }

    private static async Task Push(Account account, string type, object payload)
    {
        var frame = JsonSerializer.SerializeToUtf8Bytes(new { type, payload = JsonSerializer.Serialize(payload) });
        foreach (var socket in account.Sockets.Keys.Where(s => s.State == WebSocketState.Open))
        {
            await socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None);
        }
    }

    public sealed class Account(string email, string password)
    {
        public string Email { get; } = email;
        public string Password { get; } = password;
        public bool IsTest { get; init; }
        public DateTime? PaidUntilUtc { get; set; }
        public bool DeletionRequested { get; set; }
        public bool HasActiveSubscription => PaidUntilUtc > DateTime.UtcNow;
        public ConcurrentDictionary<WebSocket, bool> Sockets { get; } = new();
        public List<TunnelSession> TunnelSessions { get; } = [];

        public void EndTunnelSessions()
        {
            foreach (var open in TunnelSessions.Where(t => t.EndUtc is null))
            {
                open.EndUtc = DateTime.UtcNow;
            }
        }
    }

    public sealed class Session(string id, Account account)
    {
        public string Id { get; } = id;
        public Account Account { get; } = account;
        public bool Active { get; set; } = true;
    }

    public sealed class TunnelSession(string cityCode, DateTime startUtc)
    {
        public string CityCode { get; } = cityCode;
        public DateTime StartUtc { get; } = startUtc;
        public DateTime? EndUtc { get; set; }
    }
}
