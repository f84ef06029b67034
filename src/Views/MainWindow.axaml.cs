/*
 * The main window: the detector list, the all-photocathodes controls and the open detector's
 * edit panel, all bound to MainViewModel.
 */
using Avalonia.Controls;

namespace LINPixCtrlMulti.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
