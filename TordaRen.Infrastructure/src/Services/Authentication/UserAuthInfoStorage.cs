/*
 * Keeps the user's auth token in memory and in an encrypted user.dat file in the data directory.
 * OnAfterInit reads the entropy from the 64-bit HKLM registry key, then decrypts and deserialises
 * any saved token with Windows DPAPI for the current user. SetAuthTokenAsync encrypts with that
 * loaded entropy and overwrites the file, so init must come first. DropAuthToken clears memory and
 * deletes the file.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using TordaRen.Common.Constants;
using TordaRen.Contract.Entities.Authentication;
using TordaRen.Core.Interfaces.Authentication;
using TordaRen.Lifecycle.Events;
using Microsoft.Win32;

namespace TordaRen.Infrastructure.Services.Authentication;

public sealed class UserAuthInfoStorage : IUserAuthInfoStorage, IAfterInit
{
    private static readonly string UserCredentialsFilePath = Path.Combine(ApplicationPaths.DataDirectoryPath, "user.dat");
    private byte[] _entropy = [];
    private Token? _token;

    [SupportedOSPlatform("windows")]
    public async Task OnAfterInit()
    {
        // A missing subkey or an Entropy value that is not a byte array throws, failing
        // initialisation before any token is read.
        using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = baseKey.OpenSubKey(@"SOFTWARE\TordaRen\TordaRenVPN")
                         ?? throw new InvalidOperationException("Unable to locate app registry subkey"))
        {
            if (key.GetValue("Entropy") is not byte[] entropy)
            {
                throw new InvalidOperationException("Unable to read entropy value as a byte array");
            }

            _entropy = entropy;
        }

        // Any read, decryption or parse failure, including a missing file, leaves the token null.
        try
        {
            var protectedContent = await File.ReadAllBytesAsync(UserCredentialsFilePath).ConfigureAwait(false);

            await using var ms = new MemoryStream();
            ms.Write(ProtectedData.Unprotect(protectedContent, DataProtectionScope.CurrentUser, _entropy));

            ms.Position = 0;
            _token = JsonSerializer.Deserialize<Token>(ms);
        }
        catch
        {
            // ignored
        }
    }

    public Token? GetAuthToken()
    {
        return _token;
    }

    [SupportedOSPlatform("windows")]
    public async Task SetAuthTokenAsync(Token? token)
    {
        _token = token;

        await using var ms = new MemoryStream();
        // A null token is written too, serialised as JSON null, so the file is still overwritten.
        await JsonSerializer.SerializeAsync(ms, _token);

        var protectedContent = ProtectedData.Protect(ms.ToArray(), DataProtectionScope.CurrentUser, _entropy);
        await File.WriteAllBytesAsync(UserCredentialsFilePath, protectedContent).ConfigureAwait(false);
    }

    public void DropAuthToken()
    {
        _token = null;

        try
        {
            File.Delete(UserCredentialsFilePath);
        }
        catch
        {
            // ignored
        }
    }

    int IAppEvent.Weight => 5;
}
