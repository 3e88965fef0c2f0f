using TordaRen.Common.Concurrency;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Infrastructure.Services.Configuration.Startup;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Settings;

/// <summary>
/// General settings. The kill switch, crash reports and background processes are also the
/// service's settings, so they change through ISynchronizedSettingsManager, which stores them only
/// once the service accepted them; every value shown is re-read when its setting changes.
/// </summary>
public sealed partial class GeneralSettingsViewModel : ObservableObject, IRecipient<SettingChangedMessage>
{
    private readonly IAppSettings _appSettings;
    private readonly ISynchronizedSettingsManager _synchronizedSettingsManager;
    private readonly IAutoStartup _autoStartup;

    public GeneralSettingsViewModel(IAppSettings appSettings, ISynchronizedSettingsManager synchronizedSettingsManager, IAutoStartup autoStartup)
    {
        _appSettings = appSettings;
        _synchronizedSettingsManager = synchronizedSettingsManager;
        _autoStartup = autoStartup;
    }

    public bool KillSwitchEnabled => _appSettings.KillSwitchEnabled;

    public bool SendCrashReports => _appSettings.SendCrashReports;

    public bool AllowBackgroundProcesses => _appSettings.AllowBackgroundProcesses;

    public bool LaunchAppAtStartup
    {
        get => _appSettings.LaunchAppAtStartup;
        set
        {
            _appSettings.LaunchAppAtStartup = value;
            _autoStartup.SetAutoStartup(value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The check-IP popup after a manual connect.
    /// </summary>
    public bool ShowConnectionPopup
    {
        get => _appSettings.ShowConnectionPopup;
        set
        {
            _appSettings.ShowConnectionPopup = value;
            OnPropertyChanged();
        }
    }

    public void Receive(SettingChangedMessage message) => UiThreadDispatcher.Post(() => OnPropertyChanged(message.SettingName));

    [RelayCommand]
    private Task ToggleKillSwitch() => _synchronizedSettingsManager.ToggleKillSwitchSetting();

    [RelayCommand]
    private Task ToggleSendCrashReports() => _synchronizedSettingsManager.ToggleSendCrashReportsSetting();

    [RelayCommand]
    private Task ToggleAllowBackgroundProcesses() =>
        _synchronizedSettingsManager.TrySetToggleAllowBackgroundProcessesSetting(!_appSettings.AllowBackgroundProcesses);
}
