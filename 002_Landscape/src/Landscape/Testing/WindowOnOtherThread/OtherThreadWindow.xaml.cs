using System.Windows;

namespace Landscape.Testing.WindowOnOtherThread;

/// <summary>
/// Логика взаимодействия для OtherThreadWindow.xaml
/// </summary>
public partial class OtherThreadWindow : Window
{
    /// <summary>
    /// Must be called on an STA thread; WPF windows require it.
    /// </summary>
    public OtherThreadWindow()
    {
        InitializeComponent();
    }
}
