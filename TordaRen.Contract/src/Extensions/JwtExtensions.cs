using TordaRen.Contract.Entities.Authentication;
using System.IdentityModel.Tokens.Jwt;

namespace TordaRen.Contract.Extensions;

public static class JwtExtensions
{
    /// <summary>
    /// Turns server-supplied <see cref="AuthInfo"/> into the <see cref="Token"/> and the
    /// e-mail taken from the access token's <c>email</c> claim.
    /// </summary>
    public static (Token Token, string Email) FromAuthInfo(this AuthInfo authInfo)
    {
        var token = new Token(authInfo.AccessToken, authInfo.RefreshToken);
        return (token, GetEmail(token));
    }

    /// <summary>
    /// Only reads the token; the signature is not validated. First() throws
    /// InvalidOperationException when no email claim is present.
    /// </summary>
    public static string GetEmail(this Token token) => new JwtSecurityTokenHandler()
        .ReadJwtToken(token.AccessToken).Claims.First(c => c.Type == "email").Value;

    /// <summary>
    /// refresh_at must be a Unix time in whole seconds, e.g. 1700000000 maps to 2023-11-14 22:13:20
    /// UTC; a non-numeric claim makes long.Parse throw FormatException.
    /// </summary>
    public static DateTimeOffset GetTimeToRefresh(this string jwtTokenString) => DateTimeOffset.FromUnixTimeSeconds(long.Parse(new JwtSecurityTokenHandler()
        .ReadJwtToken(jwtTokenString).Claims.First(c => c.Type == "refresh_at").Value));
}
