/*
 * Reads the saved application language once startup has finished and applies it, then lets other
 * code switch languages later through SetLanguage. The language enum is mapped to a CultureInfo
 * through the LanguageCultureAttribute on each enum member. The culture goes to the localization
 * dictionary, to the calling thread and to the defaults for new threads, and the same thread
 * update is queued on the UI thread. Listeners are told through a LanguageChangedMessage.
 */
using System.Globalization;
using System.Reflection;
using TordaRen.Common.Concurrency;
using TordaRen.Common.Enums;
using TordaRen.Common.Metadata;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.Messaging;
using WPFLocalizeExtension.Engine;

namespace TordaRen.App.Appearance;

public sealed class LanguageManager : ILanguageManager, IAfterInit
{
    private readonly IAppSettings _appSettings;
    private readonly IMessenger _messenger;

    public LanguageManager(IAppSettings appSettings, IMessenger messenger)
    {
        _appSettings = appSettings;
        _messenger = messenger;
    }

    public int Weight => 10;

    public Task OnAfterInit()
    {
        // Lets the localization dictionary change the current thread's culture whenever its own
        // Culture is set.
        LocalizeDictionary.Instance.SetCurrentThreadCulture = true;

        // A stored value that matches no enum member is replaced with Default and written back, so
        // the lookup in SetLanguage finds a field.
        if (!Enum.IsDefined(_appSettings.ApplicationLanguage))
            _appSettings.ApplicationLanguage = ApplicationLanguage.Default;

        SetLanguage(_appSettings.ApplicationLanguage);

        return Task.CompletedTask;
    }

    public void SetLanguage(ApplicationLanguage applicationLanguage)
    {
        // Every enum member must carry LanguageCultureAttribute; without it the null-forgiving
        // access throws here.
        var field = typeof(ApplicationLanguage).GetField(Enum.GetName(applicationLanguage)!);
        var culture = field!.GetCustomAttribute<LanguageCultureAttribute>()!.Culture;

        LocalizeDictionary.Instance.Culture = culture;
        ApplyThreadCulture(culture);

        // CurrentCulture is per thread, so the same assignment is queued for the UI thread as well
        // as the calling thread.
        UiThreadDispatcher.Post(() => ApplyThreadCulture(culture));

        // Sent last, so receivers already see the new culture.
        _messenger.Send(new LanguageChangedMessage(applicationLanguage));
    }

    private static void ApplyThreadCulture(CultureInfo culture)
    {
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }
}
