/*
 * Language choice for a selector: Name is the enum member's name, and NativeName is the display
 * text supplied by the caller.
 */
using TordaRen.Common.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;

namespace TordaRen.App.Entities;

public sealed partial class LanguageOption : ObservableObject, TordaRen.UI.Shared.Controls.ILanguageOption
{
    public LanguageOption(ApplicationLanguage language, string nativeName)
    {
        Name = language.ToString();
        NativeName = nativeName;
        Language = language;
    }

    public string Name { get; }

    public string NativeName { get; }

    public ApplicationLanguage Language { get; }

    /// <summary>
    /// The generated property raises change notifications, so the view can mark the current
    /// selection.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
