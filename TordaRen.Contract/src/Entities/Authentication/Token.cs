/*
 * Immutable token pair; as a record, it compares by value.
 */
namespace TordaRen.Contract.Entities.Authentication;

public sealed record Token(string AccessToken, string RefreshToken);
