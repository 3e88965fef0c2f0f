/*
 * Helpers for exceptions crossing the pipe: setting a remote stack trace, describing the exception
 * type, and spotting access-denied errors.
 */
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Pipes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TordaRen.Rpc.Contract.Extensions;

public static class ExceptionExtensions
{
    private const string OriginalExceptionTypeName = "OriginalExceptionType";

    /// <summary>
    /// Looked up by reflection on a private field. When that field is absent this is null, and
    /// setting the trace does nothing.
    /// </summary>
    private static readonly FieldInfo? RemoteStackTraceString = typeof(Exception)
        .GetField("_remoteStackTraceString", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Mostly a false positive, due to ValueTask usage by State Machine
    /// </summary>
    internal static void SetRemoteStackTracesString(this Exception exception, string? value)
    {
        RemoteStackTraceString?.SetValue(exception, value);
    }

    /// <summary>
    /// Falls back to "Exception" when the type has no full name.
    /// </summary>
    internal static Dictionary<string, string> GetInfo(this Exception exception)
    {
        return new()
        {
            { OriginalExceptionTypeName, exception.GetType().FullName ?? "Exception" }
        };
    }

    public static bool IsAccessDenied(this Exception ex)
    {
        // Win32 error code 5 is ERROR_ACCESS_DENIED.
        return ex is Win32Exception { NativeErrorCode: 5 };
    }
}
