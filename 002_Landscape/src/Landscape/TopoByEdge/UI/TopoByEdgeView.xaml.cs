/*
 * Window for topography by edge; on close it disposes its data context when that is disposable.
 */
namespace Landscape.TopoByEdge.UI;

public partial class TopoByEdgeView : DA_HC.Controls.Window
{
    public TopoByEdgeView()
    {
        InitializeComponent();
        Closed += (o, e) => ((o as System.Windows.Window)?.DataContext as IDisposable)?.Dispose();
    }
}
