/*
 * Code-behind of the LandXML toposolid dialog; it only loads its XAML.
 */
using DA_HC.Controls;

namespace Landscape.Interoperability.LandXML.Views
{
    public partial class SurfaceFromLandXMLView : Window
    {
        public SurfaceFromLandXMLView()
        {
            InitializeComponent();
        }
    }
}
