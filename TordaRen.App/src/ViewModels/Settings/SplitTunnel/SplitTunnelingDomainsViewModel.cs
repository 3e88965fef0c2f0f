/*
 * Maintains the editable list of split-tunneling entries held in app settings, each shown as an
 * IpAddressViewModel. The add, inline-edit and remove commands first normalize input, so an http
 * or https URL becomes its host. They then validate it, reject entries already present using a
 * case-insensitive match, and write the updated list through the synchronized settings manager.
 * After each change, Items is rebuilt from settings under an async lock, reusing existing item
 * view models by address, and favicons are then fetched for items that lack one.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Sockets;
using TordaRen.App.Services;
using TordaRen.Common.Concurrency;
using TordaRen.Common.Network.SplitTunneling;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.ViewModels.Settings.SplitTunnel;

public sealed partial class SplitTunnelingDomainsViewModel : ObservableValidator, IAfterStartup
{
    /// <summary>
    /// These keys are returned as ValidationResult messages and EditErrorKey values in place of
    /// display text.
    /// </summary>
    private const string NoInputErrorKey = "enter_valid_ip_or_domain__windows";
    private const string Ipv6NotSupportedErrorKey = "ipv6_is_not_supported__windows";
    private const string DuplicateErrorKey = "this_domain_already_in_list__windows";

    private readonly IAppSettings _appSettings;
    private readonly ISynchronizedSettingsManager _synchronizedSettingsManager;
    private readonly IFaviconService _faviconService;
    /// <summary>
    /// Serializes ReloadItems, which the commands start without awaiting, so overlapping reloads
    /// cannot interleave clearing and refilling Items.
    /// </summary>
    private readonly AsyncLock _reloadLock = new();
    /// <summary>
    /// Item in inline edit mode, or null; Edit uses it to close a different item before opening a
    /// new one, so only one item edits at a time.
    /// </summary>
    private IpAddressViewModel? _currentlyEditingItem;

    [ObservableProperty]
    [CustomValidation(typeof(SplitTunnelingDomainsViewModel), nameof(ValidateIpOrDomain))]
    public partial string CurrentText { get; set; }

    /// <summary>
    /// Holds the existing item when Add finds the entry already present; OnCurrentTextChanged
    /// clears it on every keystroke.
    /// </summary>
    [ObservableProperty]
    public partial IpAddressViewModel? DuplicateEntryAttempted { get; private set; }

    /// <summary>
    /// Raised by Add and SaveItemEdit on a duplicate, and only when the matching item is already in
    /// Items.
    /// </summary>
    public event Action<IpAddressViewModel>? DuplicateEntryFlashRequested;

    public SplitTunnelingDomainsViewModel(
        IAppSettings appSettings,
        ISynchronizedSettingsManager synchronizedSettingsManager,
        IFaviconService faviconService)
    {
        _appSettings = appSettings;
        _synchronizedSettingsManager = synchronizedSettingsManager;
        _faviconService = faviconService;

        Items = new ObservableCollection<IpAddressViewModel>();
        CurrentText = string.Empty;
    }

    public ObservableCollection<IpAddressViewModel> Items { get; }

    /// <summary>
    /// Collection changes do not notify this property, so ReloadItems raises its change explicitly.
    /// </summary>
    public bool HasItems => Items.Count > 0;

    public Task OnAfterStartup()
    {
        // First population of Items once the app has started.
        ScheduleReloadItems();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task Add()
    {
        // Manually validate the property to ensure the error is set even if the UI hasn't touched it
        ValidateProperty(CurrentText, nameof(CurrentText));

        // Blank input passes ValidateIpOrDomain, so it is rejected here as well.
        if (HasErrors || string.IsNullOrWhiteSpace(CurrentText))
        {
            return;
        }

        var normalized = NormalizeEntry(CurrentText.Trim().AsSpan()).ToString();

        // The check runs against settings, not Items, so FindItem can return null if a reload has
        // not caught up yet.
        if (_appSettings.SplitTunnelingIps.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            var existingItem = FindItem(normalized);
            DuplicateEntryAttempted = existingItem;
            if (existingItem is not null)
            {
                DuplicateEntryFlashRequested?.Invoke(existingItem);
            }
            return;
        }

        // The list returned by Add is what gets written.
        var updated = _appSettings.SplitTunnelingIps.Add(normalized);

        // The text is cleared only on a successful write, so it stays for a retry, while the
        // reload runs either way.
        if (await _synchronizedSettingsManager.TrySetSplitTunnelingIps(updated))
        {
            CurrentText = string.Empty;
        }

        ScheduleReloadItems();
    }

    [RelayCommand]
    private void Edit(IpAddressViewModel item)
    {
        if (_currentlyEditingItem is not null && _currentlyEditingItem != item)
        {
            CancelEditingDomain();
        }

        _currentlyEditingItem = item;
        item.StartInlineEditing();
    }

    [RelayCommand]
    private async Task SaveItemEdit(IpAddressViewModel item)
    {
        // Same normalization as Add, so an edited URL is also reduced to its host.
        var normalized = NormalizeEntry(item.EditText.Trim().AsSpan()).ToString();

        var errorKey = TryGetValidationErrorKey(normalized.AsSpan());
        if (errorKey is not null)
        {
            item.EditErrorKey = errorKey;
            return;
        }

        // A change only in case, such as "example.com" to "Example.com", writes nothing and just
        // closes editing.
        if (!string.Equals(normalized, item.IpAddress, StringComparison.OrdinalIgnoreCase))
        {
            if (_appSettings.SplitTunnelingIps.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                item.EditErrorKey = DuplicateErrorKey;
                var existingItem = FindItem(normalized);
                if (existingItem is not null)
                {
                    DuplicateEntryFlashRequested?.Invoke(existingItem);
                }
                return;
            }

            // Removing and then appending moves the edited entry to the end of settings, which
            // ReloadItems shows first.
            var updated = _appSettings.SplitTunnelingIps
                .Remove(item.IpAddress, StringComparer.OrdinalIgnoreCase)
                .Add(normalized);

            // On a failed write the item stays in edit mode with its text intact.
            if (!await _synchronizedSettingsManager.TrySetSplitTunnelingIps(updated))
            {
                return;
            }
        }

        CancelEditingDomain(item);
        ScheduleReloadItems();
    }

    [RelayCommand]
    private void CancelItemEdit(IpAddressViewModel item)
    {
        CancelEditingDomain(item);
    }

    [RelayCommand]
    private async Task Remove(IpAddressViewModel item)
    {
        // If the entry is already gone from settings, nothing is written and no reload starts.
        if (!_appSettings.SplitTunnelingIps.Contains(item.IpAddress, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        // Closes editing first so the tracking field never points at a removed item.
        if (_currentlyEditingItem == item)
        {
            CancelEditingDomain(item);
        }

        var updated = _appSettings.SplitTunnelingIps.Remove(item.IpAddress, StringComparer.OrdinalIgnoreCase);

        // The outcome is ignored; the reload shows whatever settings now hold.
        await _synchronizedSettingsManager.TrySetSplitTunnelingIps(updated);

        ScheduleReloadItems();
    }

    /// <summary>
    /// Static because CustomValidation calls it by name; the error key becomes the validation
    /// message.
    /// </summary>
    public static ValidationResult? ValidateIpOrDomain(string? value, ValidationContext context)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return ValidationResult.Success;
        }

        var errorKey = TryGetValidationErrorKey(NormalizeEntry(value.Trim().AsSpan()));
        return errorKey is null ? ValidationResult.Success : new ValidationResult(errorKey);
    }

    private IpAddressViewModel? FindItem(string normalized)
        => Items.FirstOrDefault(item => string.Equals(item.IpAddress, normalized, StringComparison.OrdinalIgnoreCase));

    private void ScheduleReloadItems() => ReloadItems();

    /// <summary>
    /// The settings list is shown in reverse, so the most recently added entry appears first.
    /// </summary>
    public async Task ReloadItems()
    {
        List<IpAddressViewModel> items;

        using (await _reloadLock.LockAsync())
        {
            // Build a lookup of existing ViewModels to preserve them
            var existingByIp = Items.ToDictionary(vm => vm.IpAddress, StringComparer.OrdinalIgnoreCase);

            Items.Clear();
            foreach (var ip in _appSettings.SplitTunnelingIps.Reverse())
            {
                Items.Add(existingByIp.TryGetValue(ip, out var existing) ? existing : new IpAddressViewModel(ip));
            }

            OnPropertyChanged(nameof(HasItems));
            // This snapshot is taken inside the lock so icon loading iterates a stable list after
            // the lock is released.
            items = Items.ToList();
        }

        // Icons load without being awaited, so ReloadItems returns before any favicons arrive.
        _ = LoadIcons(items);
    }

    private async Task LoadIcons(IEnumerable<IpAddressViewModel> items)
    {
        // Items reused from an earlier reload keep their Icon and are not fetched again.
        await Task.WhenAll(
            items.Where(item => item.Icon is null)
                .Select(item => item.LoadIconAsync(_faviconService))
                .ToList());
    }

    private static ReadOnlySpan<char> NormalizeEntry(ReadOnlySpan<char> input)
    {
        if (input.Contains(":".AsSpan(), StringComparison.Ordinal)
            && Uri.TryCreate(input.ToString(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            return uri.Host.AsSpan();
        }

        return input;
    }

    private void CancelEditingDomain(IpAddressViewModel? item = null)
    {
        if (item is not null)
        {
            item.StopInlineEditing();
        }
        else
        {
            // Only Edit calls this without an argument, and only after checking that the field is
            // non-null.
            _currentlyEditingItem!.StopInlineEditing();
        }

        _currentlyEditingItem = null;
    }

    private static string? TryGetValidationErrorKey(ReadOnlySpan<char> input)
    {
        if (input.IsEmpty)
        {
            return NoInputErrorKey;
        }

        // IPv6 is tested before the general parser so it gets its own message and not the generic
        // one.
        if (IsIpv6Entry(input))
        {
            return Ipv6NotSupportedErrorKey;
        }

        return !SplitTunnelEntryParser.TryParse(input.ToString(), out _) ? NoInputErrorKey : null;
    }

    private static bool IsIpv6Entry(ReadOnlySpan<char> input)
    {
        var slashIndex = input.LastIndexOf('/');
        var addressSpan = slashIndex >= 0 ? input[..slashIndex] : input;
        return IPAddress.TryParse(addressSpan, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6;
    }

    partial void OnCurrentTextChanged(string value)
    {
        DuplicateEntryAttempted = null;

        // Validation reruns only after an error exists, so the error clears as the user fixes the
        // text but no error appears while first typing.
        if (HasErrors)
        {
            ValidateProperty(value, nameof(CurrentText));
        }
    }
}
