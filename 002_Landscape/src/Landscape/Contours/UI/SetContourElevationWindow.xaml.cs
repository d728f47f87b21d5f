/*
 * Window for setting contour elevations; closing it disposes its data context when that is
 * IDisposable.
 */
namespace Landscape.Contours.UI;

public partial class SetContourElevationWindow : DA_HC.Controls.Window
{
    public SetContourElevationWindow()
    {
        InitializeComponent();
        Closed += (o, e) => ((o as System.Windows.Window)?.DataContext as IDisposable)?.Dispose();
    }
}
