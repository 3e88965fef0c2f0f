/*
 * Registers the split-tunneling callouts, installs soft-block or connected filters for a list of
 * application paths in a given mode (the connected ones with provider context bytes), and removes
 * them all.
 */
using System;
using System.Collections.Generic;
using TordaRen.Common.Enums;

namespace TordaRen.Service.NetworkFiltering.SplitTunneling;

public interface ISplitTunnelingCalloutInstaller
{
    void EnsureCalloutsRegistered();

    void InstallSoftBlockFilters(IReadOnlyList<string> appPaths, SplitTunnelingMode mode);

    void InstallConnectedFilters(IReadOnlyList<string> appPaths, ReadOnlySpan<byte> providerContextData, SplitTunnelingMode mode);

    void RemoveAllSplitTunnelingFilters();
}
