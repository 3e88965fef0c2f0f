/*
 * Replaces each known user-profile path segment with \%UserProfile%\ so account names do not
 * appear in log text.
 */
using System.Management;
using System.Security.Principal;
using System.Text;

namespace TordaRen.Infrastructure.Logging.Sanitization;

internal class UserNameSanitizer : ITextSanitizer
{
    private const string SanitizedPath = "\\%UserProfile%\\";

    public void Sanitize(StringBuilder sb)
    {
        foreach (var path in UserProfilePathProvider.GetPaths())
        {
            // Replaces every occurrence, with one pass per known account name.
            sb.Replace(path, SanitizedPath);
        }
    }
}
