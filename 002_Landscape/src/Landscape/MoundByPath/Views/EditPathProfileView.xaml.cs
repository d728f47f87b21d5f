/*
 * Code-behind for a profile-editing window derived from DA_HC.Controls.Window; its constructor
 * only loads the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using DA_HC.Controls;

namespace Landscape.MoundByPath.Views
{
    public partial class EditPathProfileView : DA_HC.Controls.Window
    {
        private bool isDragging;
        private Point origContentMouseDownPoint;
        public EditPathProfileView()
        {
            InitializeComponent();
        }
    }
}
