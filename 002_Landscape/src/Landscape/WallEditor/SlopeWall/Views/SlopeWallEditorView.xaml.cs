namespace Landscape.WallEditor.SlopeWall.Views;

public partial class SlopeWallEditorView : DA_HC.Controls.Window
{
    public SlopeWallEditorView()
    {
        InitializeComponent();
        // Disposing the view model cancels the edit, so closing the window ends the pick loop.
        Closed += (o, e) => ((o as System.Windows.Window)?.DataContext as IDisposable)?.Dispose();
    }
}
