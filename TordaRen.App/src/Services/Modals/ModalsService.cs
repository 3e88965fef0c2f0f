/*
 * Shows modal windows and main-window overlays one at a time through a single queue that a reader
 * loop drains. The constructor starts that loop. Each request is keyed by view-model type, so a
 * second request for a type that is still pending or open gets the first request's task instead of
 * a new window. The reader runs each item on the WPF dispatcher. Callers' tasks complete when the
 * modal closes or the overlay's Show finishes, and then the key is released so the type can be
 * requested again.
 */
using System.Windows;
using TordaRen.App.ViewModels;
using TordaRen.App.ViewModels.Base;
using TordaRen.App.ViewModels.Resiliency;
using TordaRen.Contract.Messages;
using TordaRen.App.Views;
using TordaRen.Core.Extensions;
using Autofac;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;

namespace TordaRen.App.Services.Modals
{
    public class ModalsService : IModalService
    {
        private IComponentContext _container;
        private IMessenger _messenger;

        private ILogger<ModalsService> _logger;

        // Single Queue for all operations
        private readonly Channel<WorkItem> _channel = Channel.CreateUnbounded<WorkItem>(new UnboundedChannelOptions
        {
            SingleReader = true
        });

        // Prevents the same Modal from being opened twice
        private readonly Dictionary<Type, WorkItem> _activeWindows = new Dictionary<Type, WorkItem>();

        public ModalsService(IComponentContext container, IMessenger messenger, ILogger<ModalsService> logger)
        {
            _container = container;
            _messenger = messenger;
            _logger = logger;

            // Started without awaiting; the loop keeps waiting for items because nothing here
            // completes the writer.
            _ = StartProcessingWindowsAsync();
        }

        public async Task ShowErrorBox(string text, string? title = null)
        {
            // Every error box uses the ErrorBoxViewModel key, so a second error while one is
            // pending returns the first one's task, and its text is not shown; it also stays out
            // of the taskbar.
            var workItem = new ModalWorkItem(typeof(ErrorBoxViewModel), (ErrorBoxViewModel vm) =>
            {
                vm.ErrorTitle = title;
                vm.ErrorText = text;
            }, false);

            await ProcessWindow(workItem);
        }

        public async Task ShowModalWindow<TViewModel>(Action<TViewModel>? initializer = null) where TViewModel : ModalWindowViewModelBase
        {
            var workItem = new ModalWorkItem(typeof(TViewModel), initializer, true);
            await ProcessWindow(workItem);
        }

        public async Task ShowOverlay<TViewModel>(Action<TViewModel>? initializer = null) where TViewModel : OverlayViewModelBase
        {
            var workItem = new OverlayWorkItem(typeof(TViewModel), initializer);
            await ProcessWindow(workItem);
        }

        private Task ProcessWindow(WorkItem workItem)
        {
            // Check and add share one lock, so two concurrent requests for the same type cannot
            // both enqueue.
            lock (_activeWindows)
            {
                if (_activeWindows.TryGetValue(workItem.ViewModelType, out var currentWindow))
                {
                    return currentWindow.Tcs.Task;
                }

                _activeWindows.Add(workItem.ViewModelType, workItem);
            }

            return EnqueueAndAwait(workItem);
        }

        private async Task EnqueueAndAwait(WorkItem workItem)
        {
            // The returned task finishes when the window or overlay is done, not when the item is
            // queued.
            await _channel.Writer.WriteAsync(workItem).ConfigureAwait(false);
            await workItem.Tcs.Task;
        }

        private async Task StartProcessingWindowsAsync()
        {
            // The modal path blocks inside Dispatcher.Invoke until ShowDialog returns, and the
            // overlay path is awaited, so each item waits for the previous one to finish.
            await foreach (var workItem in _channel.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                switch (workItem)
                {
                    case ModalWorkItem modalWorkItem:
                        ExecuteDialog(modalWorkItem);
                        break;
                    case OverlayWorkItem overlayWorkItem:
                        await ExecuteDialog(overlayWorkItem);
                        break;
                }
            }
        }

        private async Task ExecuteDialog(OverlayWorkItem workItem)
        {
            // Invoke with an async lambda returns the lambda's task, and awaiting it holds the
            // loop until the overlay's Show completes.
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                try
                {
                    var mainWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.DataContext?.GetType() == typeof(ShellViewModel));

                    // Overlays need the main window, found by a DataContext of exactly
                    // ShellViewModel; without it the caller's task completes normally and nothing
                    // is shown.
                    if (mainWindow is null)
                    {
                        _logger.LogError("Overlay {Type} not shown. Main window not found.", workItem.ViewModelType);
                        workItem.Tcs.TrySetResult();
                        return;
                    }

                    if (!mainWindow.IsActive)
                    {
                        Application.Current.MainWindow = mainWindow;
                        mainWindow.WindowState = WindowState.Normal;
                        mainWindow.Show();
                        mainWindow.Activate();
                    }

                    var viewModel = (OverlayViewModelBase)_container.Resolve(workItem.ViewModelType);
                    // The initializer is stored as a plain Delegate, so DynamicInvoke runs it on
                    // the resolved instance.
                    workItem.Initializer?.DynamicInvoke(viewModel);

                    await viewModel.Show();
                    workItem.Tcs.TrySetResult();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error showing overlay {Type}", workItem.ViewModelType);
                    workItem.Tcs.TrySetException(ex);
                }
                finally
                {
                    lock (_activeWindows)
                    {
                        // Removing the key in finally frees the type after success, failure or the
                        // missing-window return.
                        _activeWindows.Remove(workItem.ViewModelType);
                    }
                }
            });
        }

        private void ExecuteDialog(ModalWorkItem workItem)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    var mainWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.DataContext?.GetType() == typeof(ShellViewModel));

                    // Unlike overlays, a modal is still shown when no main window exists, just
                    // without an owner.
                    if (mainWindow is not null && !mainWindow.IsActive)
                    {
                        Application.Current.MainWindow = mainWindow;
                        mainWindow.WindowState = WindowState.Normal;
                        mainWindow.Show();
                        mainWindow.Activate();
                    }

                    // Darkening starts before the view model is resolved, and the finally block
                    // clears it even if resolving or showing throws.
                    SetMainWindowDarken(true);

                    var viewModel = (ModalWindowViewModelBase)_container.Resolve(workItem.ViewModelType);
                    workItem.Initializer?.DynamicInvoke(viewModel);

                    var window = (Window)ViewLocator.GetSharedLocator().GetView(viewModel);

                    if (mainWindow is not null)
                    {
                        window.Owner = mainWindow;
                    }

                    window.ShowInTaskbar = workItem.ShowInTaskBar;
                    // ShowDialog blocks until the window closes, so the caller's task completes on
                    // close.
                    window.ShowDialog();

                    workItem.Tcs.SetResult();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error showing modal {Type}", workItem.ViewModelType);
                    workItem.Tcs.SetException(ex);
                }
                finally
                {
                    lock (_activeWindows)
                    {
                        _activeWindows.Remove(workItem.ViewModelType);
                    }

                    SetMainWindowDarken(false);
                }
            });
        }

        private void SetMainWindowDarken(bool isDarken)
        {
            _messenger.SendOnBackgroundThread(new DarkenMainWindowMessage(isDarken));
        }

        private abstract class WorkItem
        {
            protected WorkItem(Type viewModelType, Delegate? initializer)
            {
                ViewModelType = viewModelType;
                Initializer = initializer;
                // RunContinuationsAsynchronously keeps awaiting callers from resuming inline on
                // the dispatcher thread when the result is set.
                Tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            public Type ViewModelType { get; }

            public Delegate? Initializer { get; }

            public TaskCompletionSource Tcs { get; }
        }

        private class OverlayWorkItem : WorkItem
        {
            public OverlayWorkItem(Type viewModelType, Delegate? initializer) : base(viewModelType, initializer)
            {
            }
        }

        private class ModalWorkItem : WorkItem
        {
            public ModalWorkItem(Type viewModelType, Delegate? initializer, bool showInTaskBar) : base(viewModelType, initializer)
            {
                ShowInTaskBar = showInTaskBar;
            }

            public bool ShowInTaskBar { get; }
        }
    }
}
