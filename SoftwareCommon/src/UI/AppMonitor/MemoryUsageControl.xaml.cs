/*
 * User control for memory usage whose ViewModel dependency property receives an
 * AppMonitorViewModel from its host, so the control's XAML can bind to the gigabyte figures.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoftwareCommon.UI.AppMonitor;

public partial class MemoryUsageControl : UserControl
{
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register("ViewModel", typeof(AppMonitorViewModel), typeof(MemoryUsageControl));
    
    public MemoryUsageControl()
    {
        InitializeComponent();
    }
    
    public AppMonitorViewModel ViewModel
    {
        get => (AppMonitorViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
}
