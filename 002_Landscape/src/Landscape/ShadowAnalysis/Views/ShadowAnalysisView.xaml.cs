/*
 * Code-behind of the shadow analysis window; it only loads its XAML.
 */
using DA_HC.Controls;

namespace Landscape.ShadowAnalysis.Views
{
    public partial class ShadowAnalysisView : Window
    {
        public ShadowAnalysisView()
        {
            InitializeComponent();
        }
    }
}
