using System.Windows;

namespace GScriptStudio;

public partial class MainWindow : Window
{
    public MainWindow(string? sourcePath)
    {
        InitializeComponent();
    }
}
