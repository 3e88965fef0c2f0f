/*
 * Contract for switching the application to a given ApplicationLanguage value.
 */
using TordaRen.Common.Enums;

namespace TordaRen.App.Interfaces;

public interface ILanguageManager
{
    void SetLanguage(ApplicationLanguage applicationLanguage);
}
