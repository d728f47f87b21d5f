/*
 * Code-behind for the dialog that asks the update command whether to update selected filled
 * regions or all of them.
 */
using System.Windows;

namespace Landscape.FilledRegionFrmFloor.Views
{
    /// <summary>
    /// Interaction logic for UpdateFilledRegionWindow.xaml
    /// </summary>
    public partial class UpdateFilledRegionWindow : DA_HC.Controls.Window
    {
        /// <summary>
        /// Read by the command after ShowDialog returns true; each update button sets it before
        /// closing.
        /// </summary>
        public bool IsUpdateAll { get; set; }

        public UpdateFilledRegionWindow()
        {
            InitializeComponent();
        }

        private void btnUpdateSelect_Click(object sender, RoutedEventArgs e)
        {
            this.IsUpdateAll = false;
            this.DialogResult = true;
            this.Close();
        }

        private void btnUpdateAll_Click(object sender, RoutedEventArgs e)
        {
            this.IsUpdateAll = true;
            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a modal window closes it, so ShowDialog returns false and
            // the command cancels.
            this.DialogResult = false;
        }
    }
}
