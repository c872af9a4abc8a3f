/*
 * Loads the page's XAML layout and adds no logic of its own.
 */
using System.Windows.Controls;

namespace WebInstaller.Views
{
    public partial class MenuPage : UserControl
    {
        public MenuPage()
        {
            InitializeComponent();
        }
    }
}
