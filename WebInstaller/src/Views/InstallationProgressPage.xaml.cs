/*
 * Loads the page's XAML layout; no further behaviour lives in this code.
 */
using System.Windows.Controls;

namespace WebInstaller.Views
{
    public partial class InstallationProgressPage : UserControl
    {
        public InstallationProgressPage()
        {
            InitializeComponent();
        }
    }
}
