using System;
using System.CodeDom.Compiler;
using Windows.Win32.Security;

namespace Windows.Win32.Security;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
internal struct SID
{
    internal byte Revision;

    internal byte SubAuthorityCount;

    internal SID_IDENTIFIER_AUTHORITY IdentifierAuthority;

    internal VariableLengthInlineArray<uint> SubAuthority;

    internal static unsafe int SizeOf(int count)
    {
        var size = sizeof(SID);
        if (count > 1)
        {
            size += checked((count - 1) * 4);
        }
        else if (count < 0)
        {
            throw new ArgumentOutOfRangeException();
        }

        return size;
    }
}
