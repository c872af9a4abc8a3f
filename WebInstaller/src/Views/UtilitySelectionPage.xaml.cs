/*
 * Loads the page's XAML layout and defines no behaviour of its own.
 */
using System.Windows.Controls;

namespace WebInstaller.Views
{
    public partial class UtilitySelectionPage : UserControl
    {
        public UtilitySelectionPage()
        {
            InitializeComponent();
        }
    }
}
