/*
 * Pairs a per-attempt timeout with an overall limit; both presets fit about three full attempts
 * (14 s within 45 s, 3 s within 9 s).
 */
using System;

namespace TordaRen.Infrastructure.Http.Resiliency;

internal readonly record struct TimeoutPolicy(TimeSpan PerRequestTimeout, TimeSpan TotalTimeout)
{
    public static readonly TimeoutPolicy Default = new(PerRequestTimeout: TimeSpan.FromSeconds(14), TotalTimeout: TimeSpan.FromSeconds(45));
    public static readonly TimeoutPolicy Fast = new(PerRequestTimeout: TimeSpan.FromSeconds(3), TotalTimeout: TimeSpan.FromSeconds(9));
}
