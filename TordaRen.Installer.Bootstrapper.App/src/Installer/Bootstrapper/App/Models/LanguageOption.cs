using System.Globalization;
using TordaRen.Common.Enums;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TordaRen.Installer.Bootstrapper.App.Models;

/// <summary>
/// A language the wizard can show, with the culture it maps to.
/// </summary>
public sealed partial class LanguageOption(ApplicationLanguage language, CultureInfo culture) : ObservableObject
{
    public ApplicationLanguage Language { get; } = language;

    public CultureInfo Culture { get; } = culture;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
