/*
 * Code-behind of the LandXML export dialog; it only loads its XAML.
 */
using DA_HC.Controls;

namespace Landscape.Interoperability.LandXML.Views
{
    public partial class ExportLandXMLView : Window
    {
        public ExportLandXMLView()
        {
            InitializeComponent();
        }
    }
}
