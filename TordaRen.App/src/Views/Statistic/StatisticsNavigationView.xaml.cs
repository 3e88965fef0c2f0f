/*
 * Code-behind for a statistics navigation user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;
using TordaRen.App.Controls;

namespace TordaRen.App.Views.Statistic;

public partial class StatisticsNavigationView : UserControl
{
    public StatisticsNavigationView()
    {
        InitializeComponent();
    }
}
