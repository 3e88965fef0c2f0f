/*
 * Applies the saved application language once initialization has finished, and switches it
 * whenever SetLanguage is called again. SetLanguage looks up the LanguageCultureAttribute on the
 * enum member that matches the value. It pushes that attribute's culture both to the localization
 * dictionary and to the default UI culture for threads.
 */
using System.Globalization;
using System.Reflection;
using TordaRen.App.Interfaces;
using TordaRen.Common.Enums;
using TordaRen.Common.Metadata;
using TordaRen.Core.Interfaces;
using TordaRen.Lifecycle.Events;
using WPFLocalizeExtension.Engine;

namespace TordaRen.App.Appearance;

public sealed class LanguageManager : ILanguageManager, IAfterInit {
    private readonly IAppSettings _appSettings;

    public LanguageManager(IAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public Task OnAfterInit()
    {
        // This is enabled before the first SetLanguage call so that assigning the dictionary's
        // Culture also updates the calling thread's culture.
        LocalizeDictionary.Instance.SetCurrentThreadCulture = true;
        SetLanguage(_appSettings.ApplicationLanguage);
        return Task.CompletedTask;
    }

    // Sets the given application language
    public void SetLanguage(ApplicationLanguage applicationLanguage)
    {
        // The null-forgiving chain assumes each value is a named enum member carrying the
        // attribute; an undefined value or a member without the attribute throws here.
        CultureInfo culture = typeof(ApplicationLanguage).GetField(
                Enum.GetName(applicationLanguage)!)!
            .GetCustomAttribute<LanguageCultureAttribute>()!
            .Culture;

        LocalizeDictionary.Instance.Culture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }
}
