namespace DA_HC.Controls;

/// <summary>
/// Base of the add-in's windows (XAML root <c>hc:Window</c>); with no style key of its own it takes Window's style.
/// </summary>
public class Window : System.Windows.Window
{
}
