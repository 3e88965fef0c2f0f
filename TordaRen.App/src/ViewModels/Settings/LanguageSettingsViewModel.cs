using TordaRen.Common.Metadata;
using System.Reflection;
using TordaRen.App.Appearance;
using TordaRen.App.Entities;
using TordaRen.Common.Enums;
using TordaRen.Core.Interfaces.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TordaRen.App.ViewModels.Settings;

/// <summary>
/// The languages the app has a culture for, each under its own name; choosing one stores it and
/// applies it at once.
/// </summary>
public sealed partial class LanguageSettingsViewModel : ObservableObject
{
    private readonly IAppSettings _appSettings;
    private readonly ILanguageManager _languageManager;

    public LanguageSettingsViewModel(IAppSettings appSettings, ILanguageManager languageManager)
    {
        _appSettings = appSettings;
        _languageManager = languageManager;
        Languages = Enum.GetValues<ApplicationLanguage>()
            .Select(language => (language, culture: typeof(ApplicationLanguage).GetField(language.ToString())!.GetCustomAttribute<LanguageCultureAttribute>()?.Culture))
            .Where(x => x.culture is not null)
            .Select(x => new LanguageOption(x.language, x.culture!.TextInfo.ToTitleCase(x.culture.NativeName))
            {
                IsSelected = x.language == appSettings.ApplicationLanguage,
            })
            .ToList();
    }

    public IReadOnlyList<LanguageOption> Languages { get; }

    [RelayCommand]
    private void SelectLanguage(LanguageOption option)
    {
        _appSettings.ApplicationLanguage = option.Language;
        _languageManager.SetLanguage(option.Language);
        foreach (var language in Languages)
            language.IsSelected = language == option;
    }
}
