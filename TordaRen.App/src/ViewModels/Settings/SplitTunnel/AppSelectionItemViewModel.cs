using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TordaRen.App.ViewModels.Settings.SplitTunnel;

/// <summary>
/// A program for split tunnelling, by the path of its executable; it shows the file's description
/// when it has one, else the file name.
/// </summary>
public sealed partial class AppSelectionItemViewModel(string executablePath) : ObservableObject
{
    public string ExecutablePath { get; } = executablePath;

    public string DisplayName { get; } = DisplayNameOf(executablePath);

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    private static string DisplayNameOf(string path)
    {
        var description = File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).FileDescription : null;
        return string.IsNullOrWhiteSpace(description) ? Path.GetFileNameWithoutExtension(path) : description;
    }
}
