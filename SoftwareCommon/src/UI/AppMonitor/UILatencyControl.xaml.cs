/*
 * User control for UI latency whose ViewModel dependency property carries an AppMonitorViewModel
 * from its host and stays null until set, because it is registered without a default.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoftwareCommon.UI.AppMonitor;

public partial class UILatencyControl : UserControl
{
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(
            "ViewModel",
            typeof(AppMonitorViewModel),
            typeof(UILatencyControl));
    
    public UILatencyControl()
    {
        InitializeComponent();
    }
    
    public AppMonitorViewModel ViewModel
    {
        get => (AppMonitorViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
}
