/*
 * Loads the page's XAML layout and adds no logic in code-behind.
 */
using System.Windows.Controls;

namespace WebInstaller.Views
{
    public partial class ComponentUninstallationPage : UserControl
    {
        public ComponentUninstallationPage()
        {
            InitializeComponent();
        }
    }
}
