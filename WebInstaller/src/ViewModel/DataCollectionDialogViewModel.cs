/*
 * Backs the data-collection consent dialog by filling bindable text properties from a
 * language-specific resource file. The constructor picks the file from the language setting, reads
 * it, and uses regular expressions to pull out the title and the Intro, Intro2, Intro3 and Main
 * sections. Accept and Decline write a boolean consent value to the local-machine registry once
 * for each component of Device that reports data collection, then close the open dialog host.
 * Device must be set before either command runs. Once Device is set, Title also shows the device's
 * clean name.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using WebInstaller.Model;

namespace WebInstaller.ViewModel
{
    public class DataCollectionDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Set from outside after construction. If it is still null when a command runs, the
        /// NullReferenceException from Device.Components lands in the catch of
        /// SetDataCollectionFlag and is only logged.
        /// </summary>
        public DeviceModel Device { get; set; }

        public const string TitlePropertyName = "Title";

        private string _title = "";

        public string Title
        {

            // The suffix is computed on each read and not stored. Example: _title "Consent" with
            // Device.CleanName "X1" reads as "Consent (X1)".
            get
            {
                if( Device != null )
                {
                    return _title + " (" + Device.CleanName + ")";
                }
                return _title;
            }

            set
            {
                // Only the raw title is stored, without the device suffix, and the Set helper
                // raises the "Title" notification only when the value changes.
                Set(TitlePropertyName, ref _title, value);
            }
        }

        public const string IntroPropertyName = "Intro";

        private string _intro = "";

        public string Intro
        {

            get
            {
                return _intro;
            }

            set
            {
                Set(IntroPropertyName, ref _intro, value);
            }
        }

        public const string Intro2PropertyName = "Intro2";

        private string _intro2 = "";

        public string Intro2
        {

            get
            {
                return _intro2;
            }

            set
            {
                Set(Intro2PropertyName, ref _intro2, value);
            }
        }

        public const string Intro3PropertyName = "Intro3";

        private string _intro3 = "";

        public string Intro3
        {

            get
            {
                return _intro3;
            }

            set
            {
                Set(Intro3PropertyName, ref _intro3, value);
            }
        }

        public const string MainPropertyName = "Main";

        private string _main = "";

        public string Main
        {

            get
            {
                return _main;
            }

            set
            {
                Set(MainPropertyName, ref _main, value);
            }
        }

        /// <summary>
        /// Parsing runs at once on the path from GetLic; a read or parse failure is logged and
        /// leaves every text at its empty-string default.
        /// </summary>
        public DataCollectionDialogViewModel()
        {
            ParseLic(GetLic());

        }

        // Commands
        private RelayCommand _declineCommand;

        public RelayCommand DeclineCommand
        {
            get
            {
                return _declineCommand
                    ?? (_declineCommand = new RelayCommand(ExecuteDeclineCommand));
            }
        }

        private void ExecuteDeclineCommand()
        {
            // set data collection flag and close dialog
            SetDataCollectionFlag(false);
            // Passing a null target lets WPF route the close command from the focused element up
            // to the enclosing DialogHost.
            DialogHost.CloseDialogCommand.Execute(null, null);
        }

        private RelayCommand _acceptCommand;

        public RelayCommand AcceptCommand
        {
            get
            {
                return _acceptCommand
                    ?? (_acceptCommand = new RelayCommand(ExecuteAcceptCommand));
            }
        }

        private void ExecuteAcceptCommand()
        {
            // set data collection flag and close dialog
            SetDataCollectionFlag(true);
            DialogHost.CloseDialogCommand.Execute(null, null);
        }

        /// <summary>
        /// Writes the same value under one fixed key in the 32-bit view of HKLM, once per component
        /// with HasDataCollection. Several such components just rewrite it, and with none the
        /// registry is left untouched. A bool is not an int, so it is stored as the string "True"
        /// or "False". A missing key makes OpenSubKey return null, so SetValue throws and the error
        /// is only logged.
        /// </summary>
        private void SetDataCollectionFlag(bool flag)
        {
            try
            {
                foreach (Component component in Device.Components)
                {
                    if (component.HasDataCollection)
                    {
                        using (var registry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\WOW6432Node\\Jalrovik Caldaza", true))
                        {
                            registry.SetValue("DataCollectionFlag", flag);
                        }
                    }
                }
            }
            catch (Exception e) 
            {
                Log.Error(e, "Error occured while adding the data collection flag");
            }
        }

        /// <summary>
        /// Expects a line "Title = ..." and sections tagged [Intro], [Intro2], [Intro3] and [Main].
        /// Each Intro section ends at the next '[', so its text cannot contain '[', while Main runs
        /// to the end of the file. A missing tag leaves that property unchanged.
        /// </summary>
        private void ParseLic(string licLocation)
        {
            try
            {
                var data = File.ReadAllText(licLocation);

                // With Singleline the dot also matches newlines, but the lazy .*? stops at the
                // first line end where Multiline lets $ match. Example: "Title = Data collection
                // \r\n" captures "Data collection  \r", and Trim leaves "Data collection".
                var match = Regex.Match(data, @"^Title = (.*?)$", RegexOptions.Multiline | RegexOptions.Singleline);
                if (match.Success)
                {
                    Title = match.Groups[1].Value.Trim();
                }

                // The literal ']' after Intro keeps this from matching "[Intro2]". Example:
                // "[Intro]\r\n Hello \r\n[Intro2]" captures the text between the tags, and Trim
                // leaves "Hello".
                match = Regex.Match(data, @"\[Intro\](.*?)\[", RegexOptions.Multiline | RegexOptions.Singleline);
                if (match.Success)
                {
                    Intro = match.Groups[1].Value.Trim();
                }

                match = Regex.Match(data, @"\[Intro2\](.*?)\[", RegexOptions.Multiline | RegexOptions.Singleline);
                if (match.Success)
                {
                    Intro2 = match.Groups[1].Value.Trim();
                }

                match = Regex.Match(data, @"\[Intro3\](.*?)\[", RegexOptions.Multiline | RegexOptions.Singleline);
                if (match.Success)
                {
                    Intro3 = match.Groups[1].Value.Trim();
                }

                // The greedy pattern takes everything after the tag, including any later bracketed
                // text.
                match = Regex.Match(data, @"\[Main\](.*)", RegexOptions.Multiline | RegexOptions.Singleline);
                if (match.Success)
                {
                    // Hard line breaks are dropped first and only <br> markers become new lines,
                    // so lines are joined without a space. Example: "One\r\ntwo<br>Three" becomes
                    // "Onetwo", a new line, then "Three".
                    Main = match.Groups[1].Value.Replace("\r\n", "").Trim().Replace("<br>", "\r\n");
                }
            }
            catch (Exception e)
            {
                Log.Error(e, $"Error when parsing the LIC file {licLocation}");
            }
        }

        /// <summary>
        /// Maps the stored language code to the suffix of a resource file name. The result is a
        /// relative path, so File.ReadAllText resolves it against the current working directory.
        /// </summary>
        private string GetLic()
        {
            var dictLanguages = new Dictionary<string, string>();
            dictLanguages.Add("ar", "Arabic");
            dictLanguages.Add("ca", "Catalan");
            dictLanguages.Add("zh-Hans", "Chinese_s");
            dictLanguages.Add("zh-Hant", "Chinese_t");
            dictLanguages.Add("cs", "Czech");
            dictLanguages.Add("da", "Danish");
            dictLanguages.Add("nl", "Dutch");
            dictLanguages.Add("en", "English");
            dictLanguages.Add("fi", "Finnish");
            dictLanguages.Add("fr", "French");
            dictLanguages.Add("de", "German");
            dictLanguages.Add("el", "Greek");
            dictLanguages.Add("hu", "Hungarian");
            dictLanguages.Add("ja", "Japanese");
            dictLanguages.Add("it", "Italian");
            dictLanguages.Add("ko", "Korean");
            dictLanguages.Add("no", "Norwegian");
            dictLanguages.Add("pl", "Polish");
            dictLanguages.Add("pt", "Portuguese_B");
            dictLanguages.Add("pt-PT", "Portuguese_P");
            dictLanguages.Add("ro", "Romania");
            dictLanguages.Add("ru", "Russian");
            dictLanguages.Add("es", "Spanish");
            dictLanguages.Add("sv", "Swedish");
            dictLanguages.Add("tr", "Turkish");



            // The lookup is exact and case-sensitive, and any unlisted code such as "zh" or
            // "pt-BR" falls back to English. Example: "pt-PT" gives
            // Resources\LIC\Lic_Portuguese_P.txt.
            if (!dictLanguages.TryGetValue(Properties.Settings.Default.Language, out string lang))
            {
                lang = "English";
            }

            string licFile = "Lic_" + lang + ".txt";
            return Path.Combine("Resources", "LIC", licFile);
        }

        private string GetRegistry(string componentName)
        {
            return null;
        }
    }
}
