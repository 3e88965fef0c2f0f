/*
 * Rights requested on a service handle, as bit flags. IsInstalled needs only QueryStatus because
 * it just checks that the open succeeds, while Install opens with AllAccess so it can change the
 * configuration.
 */
namespace TordaRen.Service.Core.Driver.Installation.Internal;

internal static partial class NativeMethods
{
    public enum ServiceAccess : uint
    {
            QueryConfig = 0x0001,
            ChangeConfig = 0x0002,
            QueryStatus = 0x0004,
            EnumerateDependents = 0x0008,
            Start = 0x0010,
            Stop = 0x0020,
            PauseContinue = 0x0040,
            Interrogate = 0x0080,
            UserDefinedControl = 0x0100,
            Delete = 0x00010000,
            AllAccess = 0xF01FF
    }
}
