/*
 * Only loads the page's XAML; the code-behind holds no logic.
 */
using System.Windows.Controls;

namespace WebInstaller.Views
{
    public partial class DeviceSelectionPage : UserControl
    {
        public DeviceSelectionPage()
        {
            InitializeComponent();
        }
    }
}
