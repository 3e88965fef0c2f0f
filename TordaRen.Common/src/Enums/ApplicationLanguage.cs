/*
 * Lists the supported interface languages, each tagged with a culture name, and maps each one to a
 * short segment for URLs. The segment comes from the culture's two-letter language code. It is
 * read by reflection once, into a dictionary, when the extension class is first used.
 */
using System.Reflection;
using TordaRen.Common.Metadata;

namespace TordaRen.Common.Enums;

public enum ApplicationLanguage : byte
{
    [LanguageCulture("en-US")]
    English,

    [LanguageCulture("fr-FR")]
    French,

    [LanguageCulture("de-DE")]
    German,

    [LanguageCulture("nl-NL")]
    Dutch,

    [LanguageCulture("es-ES")]
    Spanish,

    [LanguageCulture("it-IT")]
    Italian,

    [LanguageCulture("sv-SE")]
    Swedish,

    [LanguageCulture("da-DK")]
    Danish,

    [LanguageCulture("nb-NO")]
    Norwegian,

    [LanguageCulture("fi-FI")]
    Finnish,

    [LanguageCulture("pl-PL")]
    Polish,

    [LanguageCulture("pt-PT")]
    Portuguese,

    [LanguageCulture("cs-CZ")]
    Czech,

    [LanguageCulture("ro-RO")]
    Romanian,

    [LanguageCulture("hu-HU")]
    Hungarian,

    [LanguageCulture("el-GR")]
    Greek,

    [LanguageCulture("tr-TR")]
    Turkish,

    [LanguageCulture("uk-UA")]
    Ukrainian,

    /// <summary>
    /// No particular language: the key of a text's default form. Last, so stored numbers keep their meaning.
    /// </summary>
    [LanguageCulture("")]
    None,
}

public static class ApplicationLanguageExtensions
{
    extension(ApplicationLanguage)
    {
        /// <summary>The language used when none has been chosen or the stored one is unknown.</summary>
        public static ApplicationLanguage Default => ApplicationLanguage.English;
    }

    private static readonly Dictionary<ApplicationLanguage, string> UrlSegments = BuildUrlSegments();

    public static string UrlSegment(this ApplicationLanguage language)
    {
        // A value outside the enum, such as a cast from an unknown byte, falls back to English's
        // segment.
        return UrlSegments.TryGetValue(language, out var segment) ? segment : UrlSegments[ApplicationLanguage.English];
    }

    private static Dictionary<ApplicationLanguage, string> BuildUrlSegments()
    {
        return Enum.GetValues<ApplicationLanguage>()
            .ToDictionary(
                language => language,
                language =>
                {
                    // Every member must carry the attribute with a valid culture name, or this
                    // lookup fails inside the static initializer and the extension class cannot be
                    // used.
                    var cultureSegment = typeof(ApplicationLanguage)
                        .GetField(Enum.GetName(language)!)!
                        .GetCustomAttribute<LanguageCultureAttribute>()!
                        .Culture.TwoLetterISOLanguageName;

                    // German's de-DE gives de and Norwegian's nb-NO gives nb, while Ukrainian is
                    // given ua instead of its code uk.
                    return language == ApplicationLanguage.Ukrainian ? "ua" : cultureSegment;
                });
    }
}
