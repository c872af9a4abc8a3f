/*
 * Only loads the dialog layout from XAML; no handlers are defined in code.
 */
using System.Windows.Controls;

namespace WebInstaller.Views
{
    public partial class LicenseAgreementDialog : UserControl
    {
        public LicenseAgreementDialog()
        {
            InitializeComponent();
        }
    }
}
