using System.Reflection;
using System.Windows.Controls;
using LocalizationResources;

namespace WebInstaller.Views
{
    /// <summary>
    /// The program's title, version and copyright.
    /// </summary>
    public partial class AboutDialog : UserControl
    {
        public AboutDialog()
        {
            InitializeComponent();
            Assembly assembly = typeof(AboutDialog).Assembly;
            version.Text = Resource.CURRENT_VERSION + ": " + assembly.GetName().Version;
            copyright.Text = Resource.COPYRIGHT_STRING + " " + assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
        }
    }
}
