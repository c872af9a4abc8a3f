// Stand-in for WPFLocalizeExtension, which no registry here serves: SetCultureCommand sets the
// program's UI culture, which the resource lookups follow.
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Input;

namespace WPFLocalizeExtension.Engine
{
    public class LocalizeDictionary
    {
        public static LocalizeDictionary Instance { get; } = new LocalizeDictionary();

        public ICommand SetCultureCommand { get; } = new SetCulture();

        private class SetCulture : ICommand
        {
            public event EventHandler CanExecuteChanged { add { } remove { } }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                var culture = CultureInfo.GetCultureInfo((string)parameter);
                CultureInfo.DefaultThreadCurrentUICulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }
    }
}
