/*
 * Creates views for view models by naming convention and caches one view per view-model instance.
 */
using System.Runtime.CompilerServices;
using System.Windows;

namespace TordaRen.App.Views;

/// <summary>
/// Maps a view model to its view by replacing every "ViewModel" in the full type name, e.g.
/// TordaRen.App.ViewModels.ShellViewModel becomes TordaRen.App.Views.ShellView.
/// </summary>
public class ViewLocator
{
    private static readonly ViewLocator _sharedLocator = new ViewLocator();
    /// <summary>
    /// Keys are held weakly and compared by reference, so a cached view lives only as long as its
    /// view model, and two equal view-model instances each get their own view.
    /// </summary>
    private readonly ConditionalWeakTable<object, FrameworkElement> _viewCache = new ConditionalWeakTable<object, FrameworkElement>();

    private ViewLocator() { }
    
    public FrameworkElement GetView(object viewModel)
    {
        if (_viewCache.TryGetValue(viewModel, out FrameworkElement? view))
            return view;
        
        string viewModelName = viewModel.GetType().FullName!;
        string viewName = viewModelName.Replace("ViewModel", "View");
        // An assembly-unqualified name is looked up only in the calling assembly and the core
        // library, so views must live in this assembly.
        Type viewType = Type.GetType(viewName) ?? throw new InvalidOperationException($"View type {viewName} was not found");
        
        var viewInstance = (FrameworkElement)Activator.CreateInstance(viewType)!;
        viewInstance.DataContext = viewModel;
        _viewCache.Add(viewModel, viewInstance);
        
        return viewInstance;
    }

    public static ViewLocator GetSharedLocator()
    {
        return _sharedLocator;
    }

    /// <summary>
    /// Unlike GetSharedLocator, this returns a locator with its own empty cache.
    /// </summary>
    public static ViewLocator Create()
    {
        return new ViewLocator();
    }
}
