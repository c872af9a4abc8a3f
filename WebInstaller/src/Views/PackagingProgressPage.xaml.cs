/*
 * Only loads the page's XAML layout; no code-behind behaviour is added.
 */
using System.Windows.Controls;

namespace WebInstaller.Views
{
    public partial class PackagingProgressPage : UserControl
    {
        public PackagingProgressPage()
        {
            InitializeComponent();
        }
    }
}
