/*
 * Only loads the page's XAML layout; no logic is added in code-behind.
 */
using System.Windows.Controls;

namespace WebInstaller.Views
{
    public partial class UtilityPreperationProgressPage : UserControl
    {
        public UtilityPreperationProgressPage()
        {
            InitializeComponent();
        }
    }
}
