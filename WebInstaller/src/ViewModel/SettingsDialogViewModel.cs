/*
 * Backs the settings dialog: the language, the package folder and a working copy of the SNMP
 * settings. The constructor fills these from the saved application settings, the current culture
 * and a clone of Globals.SNMPSettingsVM, so edits made in the dialog touch only the copy.
 * SaveCommand writes them back in one step. It hands the copy to Globals, persists the folder and
 * language, switches the UI culture, announces right-to-left or left-to-right flow over the
 * Messenger, and closes the dialog. ChoosePackagesLocationCommand lets the user pick the folder
 * with a folder browser.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using Ookii.Dialogs.Wpf;

using MaterialDesignThemes.Wpf;

using Serilog;

using System.IO;
using System;
using System.Globalization;
using System.Collections.Generic;
using WebInstaller.Messages;
using WebInstaller.Properties;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace WebInstaller.ViewModel
{
    public class SettingsDialogViewModel : ViewModelBase
    {
        public const string HorizontalAlignCheckerPropertyName = "HorizontalAlignChecker";
        /// <summary>
        /// Right when the saved language is Arabic, otherwise Left; set in the constructor.
        /// </summary>
        System.Windows.HorizontalAlignment _horizontalAlignChecker;
        private string _selectedLanguage = "";
        public const string SelectedLanguagePropertyName = "SelectedLanguage";

        private string _packageLocation = "";
        public const string PackageLocationPropertyName = "PackageLocation";

        private bool _packLocVisibility = true;
        public const string PackLocVisibilityPropertyName = "PackLocVisibility";

        public SettingsDialogViewModel() {

            var settings = Properties.Settings.Default;
            
            // Taken from the current culture via GetLanguage, not from the saved Language setting.
            SelectedLanguage = GetLanguage();
            // An empty saved location falls back to a Packages folder under the user's temp
            // directory. That fallback reaches the saved settings only when SaveCommand runs.
            PackageLocation = String.IsNullOrEmpty(settings.PackageLocation)
                ? Path.Combine(Path.GetTempPath(), "Jalrovik", "Packages")
                : settings.PackageLocation;

            // If no global SNMP settings exist yet, a fresh instance with defaults is used.
            // Otherwise a clone is used, so changes stay off the global object until SaveCommand
            // assigns this one to Globals.
            SNMPSettingsVM = Globals.SNMPSettingsVM == null
                ? new SNMPSettingsViewModel()
                : (Globals.SNMPSettingsVM.Clone() as SNMPSettingsViewModel);

            // The package folder controls are hidden when UsePredefined is set.
            PackLocVisibility = !Properties.Settings.Default.UsePredefined;

            if (Properties.Settings.Default.Language == "ar")
                HorizontalAlignChecker = System.Windows.HorizontalAlignment.Right;
            else
                HorizontalAlignChecker = System.Windows.HorizontalAlignment.Left;

        }

        private CultureInfo _currentCulture;

        public string GetLanguage()
        {
            _currentCulture = CultureInfo.CurrentCulture;

            var supportedCulture = new Dictionary<string, string>()
            {
                { "ar", "EN" },
                {"ca", "EN" },
                { "zh-Hans", "SCH" },
                {"zh-Hant", "TCH"},
                {"cs", "EN"},
                {"da", "EN"},
                {"nl", "DU"},
                {"en", "EN"},
                {"fi", "EN"},
                { "fr", "FR"},
                 { "de", "DE"},
                {"el", "EN"},
                {"hu", "EN"},
                {"ja", "JA"},
                { "it", "IT"},
                { "ko", "KR"},
                {"nb", "EN"},
                { "pl", "EN"},
                { "pt", "PT-BR"},
                { "pt-PT", "EN"},
                { "ro", "EN"},
                { "ru", "RU"},
                { "es", "ES"},
                { "sv", "EN"},
                { "tr", "EN"}
            };

            // Example: de-DE gives "de", which is a key, so "de" is returned. Portuguese needs the
            // Windows three-letter name to split the two variants: "PTG" yields "pt-PT" and any
            // other value yields "pt", which Languages lists as Brazilian. The returned string
            // must be a key of Languages for the dialog's selection to match.
            if (supportedCulture.ContainsKey(_currentCulture.TwoLetterISOLanguageName))
            {
                 if (_currentCulture.TwoLetterISOLanguageName == "pt")
                { 
                    if (_currentCulture.ThreeLetterWindowsLanguageName == "PTG") return "pt-PT";  else    return "pt";
                }
            
               return _currentCulture.TwoLetterISOLanguageName;
        
            }
            else if (_currentCulture.TwoLetterISOLanguageName == "zh")
            {
                if (_currentCulture.ThreeLetterWindowsLanguageName == "CHS") return "zh-Hans"; else return "zh-Hant";

            }
            else
            {
                // Any other language, for example Thai, falls back to English.
                return "en";
            }

        }

        public System.Windows.HorizontalAlignment HorizontalAlignChecker
        {
            get
            {
                return _horizontalAlignChecker;
            }

            set
            {
                // This Set overload takes the property name from the calling member.
                Set(ref _horizontalAlignChecker, value);
            }
        }

        /// <summary>
        /// A plain auto-property with no change notification. In this class it is assigned only in
        /// the constructor.
        /// </summary>
        public SNMPSettingsViewModel SNMPSettingsVM { get; set; }

        public List<KeyValuePair<string, string>> Languages
        {
            get
            {
                // The keys must match the culture names accepted by SetCultureCommand and the
                // values returned by GetLanguage.
                return new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("ar", "اللغة العربية"),
                    new KeyValuePair<string, string>("ca", "Català"),
                    new KeyValuePair<string, string>("zh-Hans", "简体中文"),
                    new KeyValuePair<string, string>("zh-Hant", "繁體中文"),
                    new KeyValuePair<string, string>("cs", "Česky"),
                    new KeyValuePair<string, string>("da", "Dansk"),
                    new KeyValuePair<string, string>("nl", "Nederlands"),

                    new KeyValuePair<string, string>("en", "English"),
                    new KeyValuePair<string, string>("fi", "Suomi"),

                    new KeyValuePair<string, string>("fr", "Français"),
                    new KeyValuePair<string, string>("de", "Deutsch"),
                new KeyValuePair<string, string>("el", "Ελληνικά"),
                new KeyValuePair<string, string>("hu", "Magyar"),
                new KeyValuePair<string, string>("it", "Italiano"),
                    new KeyValuePair<string, string>("ja", "日本語"),
                    new KeyValuePair<string, string>("ko", "한국어"),
                    new KeyValuePair<string, string>("nb", "Norsk"),
                    new KeyValuePair<string, string>("pl", "Polski"),
                    new KeyValuePair<string, string>("pt", "Português (Brasil)"),
                    new KeyValuePair<string, string>("pt-PT", "Português (Portugal)"),
                    new KeyValuePair<string, string>("ro", "Română"),
                    new KeyValuePair<string, string>("ru", "Pусский"),
                    new KeyValuePair<string, string>("es", "Español"),
                    new KeyValuePair<string, string>("sv", "Svenska"),
                    new KeyValuePair<string, string>("tr", "Türkçe")
                };
            }
        }

        public string SelectedLanguage
        {
            get { return _selectedLanguage; }
            set
            {
                Set(SelectedLanguagePropertyName, ref _selectedLanguage, value);
            }
        }

        public string PackageLocation
        {
            get { return _packageLocation; }
            set
            {
                Set(PackageLocationPropertyName, ref _packageLocation, value);
            }
        }

        public bool PackLocVisibility
        {
            get { return _packLocVisibility; }
            set
            {
                Set(PackLocVisibilityPropertyName, ref _packLocVisibility, value);
            }
        }

        private RelayCommand _saveCommand;

        public RelayCommand SaveCommand
            => _saveCommand ?? (_saveCommand = new RelayCommand(() =>
            {
                // The dialog's copy becomes the global settings object. From here on, this view
                // model and Globals share the same instance.
                Globals.SNMPSettingsVM = SNMPSettingsVM;
                // Captured before it is overwritten, so it can be restored if the culture switch
                // fails.
                string lastSelectedLanguage = Properties.Settings.Default.Language;

                Properties.Settings.Default.PackageLocation = PackageLocation;
                Properties.Settings.Default.Language = SelectedLanguage;

                // Settings are persisted before the culture switch is attempted, so the folder and
                // the language are saved even if the switch throws.
                Properties.Settings.Default.Save();

                try
                {
                    // Switches the localization culture at runtime. SelectedLanguage must be a
                    // culture name the localization engine accepts, such as the keys of Languages.
                    WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.SetCultureCommand.Execute(SelectedLanguage);

                    // Only Arabic is treated as right-to-left; receivers of ChangeFlowMessage get
                    // the flow as "rtl" or "ltr".
                    if (SelectedLanguage == "ar")
                    {
                        Messenger.Default.Send(new ChangeFlowMessage("rtl"));
                    }
                    else
                    {
                        Messenger.Default.Send(new ChangeFlowMessage("ltr"));
                    }
                }
                catch (System.Exception ex)
                {
                    // Only the dialog property is reverted. The exception is logged and not
                    // rethrown, so execution continues to the close below.
                    SelectedLanguage = lastSelectedLanguage;
                    Log.Error(ex, "There was an error changing the language to " + SelectedLanguage + ". Reverting to the previous language.");
                }

                // Closes the open dialog through MaterialDesign's routed close command, after
                // either success or a caught failure.
                MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(null, null);
            }));


        private RelayCommand _choosePackagesLocationCommand;

        public RelayCommand ChoosePackagesLocationCommand
            => _choosePackagesLocationCommand ?? (_choosePackagesLocationCommand = new RelayCommand(ExecuteChoosePackagesLocationCommand));

        private void ExecuteChoosePackagesLocationCommand()
        {
            // The browser opens at the current package location. PackageLocation changes only when
            // ShowDialog returns true, so cancelling keeps the old path.
            VistaFolderBrowserDialog dialog = new VistaFolderBrowserDialog();
            dialog.SelectedPath = PackageLocation;
            if (dialog.ShowDialog().Value) PackageLocation = dialog.SelectedPath;
        }
    }
}
