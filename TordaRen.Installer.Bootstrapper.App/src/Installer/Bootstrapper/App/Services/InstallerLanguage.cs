using TordaRen.Common.Enums;
using TordaRen.Common.Metadata;
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using WPFLocalizeExtension.Engine;

namespace TordaRen.Installer.Bootstrapper.App.Services
{
    /// <summary>
    /// Resolves the locale the **installer wizard's** UI should render in and applies it.
    /// </summary>
    /// <remarks>
    /// Two sources flow in, with the persisted choice taking precedence when present:
    /// <list type="bullet">
    ///   <item>
    ///     <description>
    ///       <b>Persisted choice</b> — the user picked a language inside the wizard last run
    ///       and the pick was saved to the same <c>settings.json</c> the host reads.
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///       <b>OS fallback</b> — first run or user cleared their pick. We try
    ///       <c>CurrentUICulture</c> first (matches the OS Display Language, which is how
    ///       Windows lets each user pin their preferred UI language), then call
    ///       <c>Closest</c> on <c>InstalledUICulture</c>, then fall back to the enum's default
    ///       value. The <c>??</c> chain is short-circuited at the first non-null value.
    ///     </description>
    ///   </item>
    /// </list>
    /// </remarks>
    internal static class InstallerLanguage
    {
        public static ApplicationLanguage ResolveAndApply()
        {
            // Persisted choice wins; then an exact or same-language match for the user's UI
            // culture, then for the installed OS culture, then the enum's default.
            var language = LanguagePreferenceStore.TryLoad()
                ?? Closest(CultureInfo.CurrentUICulture)
                ?? Closest(CultureInfo.InstalledUICulture)
                ?? default(ApplicationLanguage);

            var culture = CultureOf(language);
            // Setting the default culture also covers threads created later, not just the current
            // one.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            LocalizeDictionary.Instance.Culture = culture;
            return language;
        }

        public static CultureInfo CultureOf(ApplicationLanguage language)
        {
            // Every enum member must carry LanguageCultureAttribute; a missing one gives a
            // NullReferenceException here.
            return typeof(ApplicationLanguage)
                .GetField(Enum.GetName(typeof(ApplicationLanguage), language))
                .GetCustomAttribute<LanguageCultureAttribute>()
                .Culture;
        }

        /// <summary>
        /// Returns null when no entry shares even the language code, letting the caller fall
        /// through to the next source.
        /// </summary>
        private static ApplicationLanguage? Closest(CultureInfo culture)
        {
            var all = Enum.GetValues(typeof(ApplicationLanguage))
                .Cast<ApplicationLanguage>()
                .ToList();

            // Exact culture equality first, so a full culture match wins over the
            // first ISO-matched one.
            foreach (var candidate in all)
                if (CultureOf(candidate).Equals(culture))
                    return candidate;

            // Then accept any entry that shares the two-letter ISO language name.
            foreach (var candidate in all)
                if (CultureOf(candidate).TwoLetterISOLanguageName == culture.TwoLetterISOLanguageName)
                    return candidate;

            return null;
        }
    }
}
