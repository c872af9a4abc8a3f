/*
 * Loads the dialog's XAML layout; the code adds nothing else.
 */
using System.Windows.Controls;

namespace WebInstaller.Views
{
    public partial class DataCollectionDialog : UserControl
    {
        public DataCollectionDialog()
        {
            InitializeComponent();
        }
    }
}
