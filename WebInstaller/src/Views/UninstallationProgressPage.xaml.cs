/*
 * Loads the page's XAML layout; the code-behind defines nothing beyond that.
 */
using System.Windows.Controls;

namespace WebInstaller.Views
{
    public partial class UninstallationProgressPage : UserControl
    {
        public UninstallationProgressPage()
        {
            InitializeComponent();
        }
    }
}
