/*
 * Joins connect errors into comma-separated trail text in long or short form, and wraps them with
 * a pipe name into a refusal exception.
 */
using TordaRen.Rpc.Contract.Pipes;
using System.Linq;
using System.Text;

namespace TordaRen.Rpc.Contract.Extensions;

internal static class ConnectErrorInfoExtensions
{
    internal static string ToConnectErrorTrailString(this ConnectErrorInfo[] errors)
    {
        var sb = new StringBuilder();
        var additional = 0;

        foreach (var e in errors)
        {
            additional++;
            // The counter puts a separator before every item but the first, so three errors give
            // "a, b, c" and an empty array gives an empty string.
            if (additional > 1) sb.Append(", ");
            sb.Append(e.ToTrailString());
        }

        return sb.ToString();
    }

    internal static string ToConnectErrorShortTrailString(this ConnectErrorInfo[] errors)
    {
        var sb = new StringBuilder();
        var additional = 0;

        foreach (var e in errors)
        {
            additional++;
            if (additional > 1) sb.Append(", ");
            sb.Append(e.ToShortTrailString());
        }

        return sb.ToString();
    }

    internal static PipeConnectRefusedException IntoConnectException(this ConnectErrorInfo[] errors, PipePublicName name)
    {
        return new PipeConnectRefusedException(name, errors);
    }
}
