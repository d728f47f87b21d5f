using System.Windows;

namespace ZENBERA.NLM.View
{
    /// <summary>
    /// The licence manager dialog: licence type, network server, activation and logout.
    /// </summary>
    public partial class ManageLicenseWindow : Window
    {
        public ManageLicenseWindow(ref BQPMManage manageLicense)
        {
            InitializeComponent();
            DataContext = new ManageLicenseWindowModel(ref manageLicense);
        }
    }
}
