namespace TordaRen.UI.Shared.Controls;

/// <summary>
/// An entry of a language picker.
/// </summary>
public interface ILanguageOption
{
    string Name { get; }

    string NativeName { get; }

    bool IsSelected { get; set; }
}
