/*
 * Only loads the page layout; no event handlers are defined here.
 */
using System.Windows.Controls;

namespace WebInstaller.Views
{
    public partial class ConnectDevicePage : UserControl
    {
        public ConnectDevicePage()
        {
            InitializeComponent();
        }
    }
}
