/*
 * Access rights requested from OpenSCManager, as bit flags. Install combines Connect and
 * CreateService into 0x0003, while IsInstalled asks for Connect alone.
 */
namespace TordaRen.Service.Core.Driver.Installation.Internal;

internal static partial class NativeMethods
{
    public enum ScmAccess : uint
    {
            Connect = 0x0001,
            CreateService = 0x0002,
            EnumerateService = 0x0004,
            Lock = 0x0008,
            QueryLockStatus = 0x0010,
            ModifyBootConfig = 0x0020,
            AllAccess = 0xF003F
    }
}
