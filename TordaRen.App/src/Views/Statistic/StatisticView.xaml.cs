/*
 * Statistics view that ties its view model's ChartDays collection to a private lock for
 * cross-thread synchronization whenever the data context changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TordaRen.App.ViewModels.Statistic;

namespace TordaRen.App.Views.Statistic;

public partial class StatisticView : UserControl
{
    /// <summary>
    /// Shared lock that WPF takes while reading ChartDays for binding.
    /// </summary>
    private readonly object _chartDaysLock = new();

    public StatisticView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Releases the old view model's collection and registers the new one with the lock.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is StatisticViewModel old)
            BindingOperations.DisableCollectionSynchronization(old.ChartDays);
        if (e.NewValue is StatisticViewModel vm)
            BindingOperations.EnableCollectionSynchronization(vm.ChartDays, _chartDaysLock);
    }
}
