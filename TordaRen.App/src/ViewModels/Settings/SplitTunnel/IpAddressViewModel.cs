/*
 * Holds one IP address entry with a lazily loaded favicon and the state for editing the address
 * inline. Edit state is kept separate from IpAddress, so the displayed value is unchanged until
 * code outside these methods applies EditText.
 */
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using TordaRen.App.Services;
using TordaRen.Common.Concurrency;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TordaRen.App.ViewModels.Settings.SplitTunnel;

public partial class IpAddressViewModel(string ipAddress) : ObservableValidator
{
    [ObservableProperty] public partial string IpAddress { get; private set; } = ipAddress;
    [ObservableProperty] public partial BitmapImage? Icon { get; private set; }
    [ObservableProperty] public partial bool IsBeingEdited { get; set; }
    [ObservableProperty] public partial string EditText { get; set; } = string.Empty;
    [ObservableProperty] public partial string? EditErrorKey { get; set; }

    public async Task LoadIconAsync(IFaviconService faviconService)
    {
        // A null result leaves any existing icon untouched.
        var loadedIcon = await faviconService.GetIcon(IpAddress);
        if (loadedIcon is null) return;

        // The icon property is set via the UI dispatcher because the await may resume on another
        // thread.
        UiThreadDispatcher.Post(() =>
        {
            Icon = loadedIcon;
        });
    }

    public void StopInlineEditing()
    {
        IsBeingEdited = false;
        EditText = string.Empty;
        EditErrorKey = null;
    }

    public void StartInlineEditing()
    {
        IsBeingEdited = true;
        // Seeds the editor with the current address; any previous EditErrorKey is left as is until
        // StopInlineEditing.
        EditText = IpAddress;
    }
}
