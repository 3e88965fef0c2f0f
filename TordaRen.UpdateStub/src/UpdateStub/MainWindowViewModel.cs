/*
 * Holds a bindable update progress percentage. When it reaches 100, it starts the callback
 * executable and shuts the application down.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;

namespace TordaRen.UpdateStub;

public sealed class MainWindowViewModel(string callbackPath) : INotifyPropertyChanged
{
    private readonly string _callbackPath = callbackPath;
    private int _progress;

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Progress
    {
        get => _progress;
        set
        {
            var old = _progress;
            // Out-of-range input is clamped, so 150 becomes 100 and -5 becomes 0.
            _progress = int.Clamp(value, 0, 100);
            if (old != _progress)
                NotifyPropertyChanged();

            // This check runs on every set, even when the value is unchanged.
            if (_progress == 100)
            {
                var app = Application.Current;

                // invokes install by executing the specified callback on completion
                Process.Start(_callbackPath);
                // The pipe reader may set Progress off the UI thread, so shutdown goes through the
                // dispatcher.
                app.Dispatcher.Invoke(app.Shutdown);
            }
        }
    }

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
