/*
 * Only loads the dialog's XAML layout; no behaviour is added in code.
 */
using System.Windows.Controls;

namespace WebInstaller.Views
{
    public partial class AddCustomDevice : UserControl
    {
        public AddCustomDevice()
        {
            InitializeComponent();
        }
    }
}
