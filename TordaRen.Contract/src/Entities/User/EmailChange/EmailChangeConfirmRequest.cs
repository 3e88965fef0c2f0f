/*
 * Carries the token that confirms an email change request.
 */
namespace TordaRen.Contract.Entities.User.EmailChange;

public readonly struct EmailChangeConfirmRequest : IExternalRequest
{
    public string Token { get; init; }
}
