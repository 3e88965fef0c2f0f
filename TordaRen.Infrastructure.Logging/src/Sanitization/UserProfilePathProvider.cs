/*
 * Builds, once per process, the list of backslash-wrapped account names that the sanitizer scrubs.
 * It asks WMI for enabled local user accounts whose status is OK. If that query fails for any
 * reason, it falls back to the current user's name alone.
 */
using System.Management;
using System.Security.Principal;

namespace TordaRen.Infrastructure.Logging.Sanitization;

internal static class UserProfilePathProvider
{
    /// <summary>
    /// Lazy runs the WMI query only on first use and caches the array, so later calls reuse the
    /// same result, even when first calls happen concurrently.
    /// </summary>
    private static readonly Lazy<string[]> LazyUserProfilePaths = new(RetrieveUserProfilePaths);
    private const string WmiQueryString = "SELECT Name FROM Win32_UserAccount WHERE SidType = 1 AND LocalAccount = true AND Status = 'OK' AND Disabled = false";

    public static string[] GetPaths()
    {
        return LazyUserProfilePaths.Value;
    }

    private static string[] RetrieveUserProfilePaths()
    {
        try
        {
            // ToArray forces the whole enumeration inside the try, so errors thrown while
            // iterating are also caught.
            return QueryUserProfilePaths().ToArray();
        }
        catch
        {
            return [FormatAsProfilePath(Environment.UserName)];
        }
    }

    private static string FormatAsProfilePath(string userName)
    {
        return $"\\{userName}\\";
    }

    private static IEnumerable<string> QueryUserProfilePaths()
    {
        var searcher = new ManagementObjectSearcher(@"root\cimv2", WmiQueryString);
        using (var collection = searcher.Get())
        {
            foreach (ManagementBaseObject item in collection)
            {
                var accountName = item["Name"] as string;
                if (accountName == null) continue;

                // Wrapping the name in backslashes matches only whole path segments; for example,
                // account admin yields \admin\, which does not match \administrator\.
                yield return FormatAsProfilePath(accountName);
            }
        }
    }
}
