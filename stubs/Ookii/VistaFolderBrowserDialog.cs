// Stand-in for Ookii.Dialogs.Wpf, which no registry here serves: the folder chooser over the
// Windows Forms folder browser.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; }

        public bool? ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = this.SelectedPath })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }
                this.SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
