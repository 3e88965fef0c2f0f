/*
 * Keeps the time of the last successful VPN connection in a machine-wide registry value. The
 * constructor subscribes to the messenger, and each Connected state message stamps the current UTC
 * time as an invariant-culture string. GetLastConnectionTime reads that string back and parses it.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Messaging;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Service.Features.Vpn.SharedEvents;
using System.Globalization;

namespace TordaRen.Service.Features.Statistics;

internal sealed class ConnectionStatisticsStorage : IConnectionStatisticsStorage, IRecipient<ConnectionStateChangedMessage>
{
    private const string LastConnectionTimeRegistryKey = "LastConnectionTime";
    private const string RegPath = @"SOFTWARE\TordaRen\CytaBex";
    private readonly ILogger<ConnectionStatisticsStorage> _logger;

    public ConnectionStatisticsStorage(IMessenger messenger, ILogger<ConnectionStatisticsStorage> logger)
    {
        messenger.RegisterAll(this);
        _logger = logger;
    }

    public DateTime? GetLastConnectionTime()
    {
        // Returns null when the key or value is missing, when the value is not a string, or when
        // it does not parse.
        using var key = Registry.LocalMachine.OpenSubKey(RegPath);
        if (key?.GetValue(LastConnectionTimeRegistryKey) is string value)
        {
            // The stored text carries no offset, so the parsed value comes back with unspecified
            // kind even though it was written from UTC time.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, out var dt) ? dt : null;
        }

        return null;
    }

    public void Receive(ConnectionStateChangedMessage message)
    {
        if (message.Status == VpnConnectionStatus.Connected)
        {
            SetLastConnectionTime();
        }
    }

    private void SetLastConnectionTime()
    {
        try
        {
            // OpenSubKey does not create the key, so if the key is absent, key is null and nothing
            // is written. Registry errors such as missing write access are logged instead of
            // thrown, so the message handler returns normally.
            using var key = Registry.LocalMachine.OpenSubKey(RegPath, writable: true);
            key?.SetValue(LastConnectionTimeRegistryKey, DateTime.UtcNow.ToString(CultureInfo.InvariantCulture),
                RegistryValueKind.String);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to save last connection time to registry");
        }
    }
}
