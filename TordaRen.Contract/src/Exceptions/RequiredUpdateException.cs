/*
 * Signals a required update and exposes the UpdateInfo passed at construction as a read-only
 * property.
 */
using TordaRen.Contract.Entities.Update;

namespace TordaRen.Contract.Exceptions;

public sealed class RequiredUpdateException(UpdateInfo updateInfo)
    : ApplicationException("Required update available")
{
    public UpdateInfo UpdateInfo { get; } = updateInfo;
}
