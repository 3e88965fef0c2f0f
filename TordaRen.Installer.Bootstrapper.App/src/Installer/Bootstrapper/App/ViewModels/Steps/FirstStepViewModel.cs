/*
 * The welcome step: it shows action-specific text and lets the user pick the UI language. The
 * language list is built from the ApplicationLanguage enum, and the initial selection matches the
 * current localization culture. Picking a language switches the culture at once. The choice is
 * written to LanguagePreferenceStore only when the user proceeds with Install, and the result is
 * logged through the attached engine.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TordaRen.Common.Enums;
using TordaRen.Common.Metadata;
using TordaRen.Installer.Bootstrapper.App.Extensions;
using TordaRen.Installer.Bootstrapper.App.Models;
using TordaRen.Installer.Bootstrapper.App.Navigation;
using TordaRen.Installer.Bootstrapper.App.Services;
using TordaRen.UI.Shared.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WixToolset.BootstrapperApplicationApi;
using WPFLocalizeExtension.Engine;

namespace TordaRen.Installer.Bootstrapper.App.ViewModels.Steps;

public sealed partial class FirstStepViewModel : StepViewModel
{
    private BootstrapperApp _bootstrapper;
    
    public override string Header
    {
        get
        {
            return Action switch
            {
                LaunchAction.Install => string.Format(LocalizationExtensions.LocalizedKey("welcome_to_installer__windows"), "TordaRen VPN"),
                LaunchAction.UnsafeUninstall or LaunchAction.Uninstall => string.Format(LocalizationExtensions.LocalizedKey("uninstall_tordaren__windows"), "TordaRen VPN"),
                _ => LocalizationExtensions.LocalizedKey("welcome__windows")
            };
        }
    }

    public override string Description
    {
        get
        {
            return Action switch
            {
                LaunchAction.Install => LocalizationExtensions.LocalizedKey("protect_your_online_privacy"),
                LaunchAction.UnsafeUninstall or LaunchAction.Uninstall => LocalizationExtensions.LocalizedKey("are_you_sure_want_remove_tordaren__windows"),
                _ => LocalizationExtensions.LocalizedKey("this_wizard_will_guid_action__windows")
            };
        }
    }

    /// <summary>
    /// Built once per instance at construction, before the constructor body runs, so FindClosest
    /// can search it.
    /// </summary>
    public IReadOnlyList<LanguageOption> Languages { get; } = BuildOptions();

    [ObservableProperty]
    public partial LanguageOption SelectedLanguage { get; set; }

    [ObservableProperty]
    public partial bool IsLanguagePopupOpen { get; set; }

    public FirstStepViewModel()
    {
        var current = FindClosest(LocalizeDictionary.Instance.Culture);
        // If no option matches the current culture, English is selected.
        this.SelectedLanguage = current ?? Languages.First(option => option.Language == ApplicationLanguage.English);
        this.MarkSelected(this.SelectedLanguage);
    }

    [RelayCommand]
    private void SelectLanguage(LanguageOption option)
    {
        // The popup closes even when the click is ignored below.
        this.IsLanguagePopupOpen = false;
        
        if (option == null || option == this.SelectedLanguage)
        {
            return;
        }

        this.SelectedLanguage = option;
        this.MarkSelected(option);

        // The default thread UI culture is set for threads created later. LocalizeDictionary is
        // switched too, which refreshes bound localized text.
        CultureInfo.DefaultThreadCurrentUICulture = option.Culture;
        LocalizeDictionary.Instance.Culture = option.Culture;
    }

    public override void AttachBootstrapper(BootstrapperApp bootstrapper)
    {
        _bootstrapper = bootstrapper;
        
        base.AttachBootstrapper(bootstrapper);
    }

    public override void OnNavigationActionExecuting(NavigationActionKind actionKind)
    {
        if (actionKind != NavigationActionKind.Install)
        {
            return;
        }

        // TrySave returns null on success or an error description. That value picks both the log
        // message and its level.
        var error = LanguagePreferenceStore.TrySave(this.SelectedLanguage.Language);
        var path = LanguagePreferenceStore.SettingsFilePath;
        // The null-conditional call skips logging when no bootstrapper has been attached.
        _bootstrapper?.Engine.TryLog(
            error == null ? $"Stored language {this.SelectedLanguage.Language} in {path}" : $"Could not store language {this.SelectedLanguage.Language} in {path} - {error}",
            error == null ? LogLevel.Standard : LogLevel.Error);
    }

    private void MarkSelected(LanguageOption selected)
    {
        foreach (var option in this.Languages)
        {
            // ReferenceEquals flags exactly the chosen instance, so at most one option is marked
            // selected.
            option.IsSelected = ReferenceEquals(option, selected);
        }
    }

    private LanguageOption FindClosest(CultureInfo culture)
    {
        // An exact culture match wins. Otherwise the language part decides: with culture fr-CA and
        // only fr-FR listed, the exact match fails and "fr" matches fr-FR. The result is null when
        // neither matches.
        return this.Languages.FirstOrDefault(option => option.Culture.Equals(culture))
               ?? this.Languages.FirstOrDefault(option => option.Culture.TwoLetterISOLanguageName == culture.TwoLetterISOLanguageName);
    }

    private static IReadOnlyList<LanguageOption> BuildOptions()
    {
        var options = new List<LanguageOption>();

        foreach (ApplicationLanguage language in typeof(ApplicationLanguage).GetEnumValues())
        {
            // Every enum member must carry LanguageCultureAttribute, or this lookup throws.
            var culture = typeof(ApplicationLanguage).GetField(typeof(ApplicationLanguage).GetEnumName(language)).GetCustomAttribute<LanguageCultureAttribute>().Culture;
            options.Add(new LanguageOption(language, culture));
        }

        // Display order follows ApplicationLanguageOrder rather than enum order.
        return options
            .OrderBy(option => ApplicationLanguageOrder.IndexOf(option.Language))
            .ToList();
    }
}
