/*
 * Carries a refresh outcome; a default instance has a null Token and, since Ok is zero, an Ok
 * status.
 */
using TordaRen.Contract.Enums;

namespace TordaRen.Contract.Entities.Authentication;

public readonly struct TokenRefreshResult(Token token, TokenRefreshStatus status, DateTimeOffset timeToRefresh)
{
    public Token Token { get; } = token;
    public TokenRefreshStatus Status { get; } = status;
    public DateTimeOffset TimeToRefresh { get; } = timeToRefresh;
}
