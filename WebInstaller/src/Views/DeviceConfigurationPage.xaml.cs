/*
 * Loads the page's XAML layout; nothing else happens in code-behind.
 */
using System.Windows.Controls;

namespace WebInstaller.Views
{
    public partial class DeviceConfigurationPage : UserControl
    {
        public DeviceConfigurationPage()
        {
            InitializeComponent();
        }
    }
}
