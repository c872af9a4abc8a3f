/*
 * Holds the SNMP connection settings the user edits, each exposed as a property that raises change
 * notification through MvvmLight's Set, so bound controls stay in step. The hash and encryption
 * choices come from fixed key/label lists, and the selected properties store the key. Password
 * text enters through commands that read it from the PasswordBox passed in, because that control's
 * Password cannot be data-bound. Clone produces an independent copy, which the settings dialog
 * edits in place of the global instance. LogSettings writes the current values to Serilog.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System;
using Serilog;

namespace WebInstaller.ViewModel
{
    public class SNMPSettingsViewModel : ViewModelBase, ICloneable
    {
        private string _selectedHash = "sha512";
        public const string SelectedHashPropertyName = "SelectedHash";

        private string _selectedEncryption = "aes";
        public const string SelectedEncryptionPropertyName = "SelectedEncryption";

        private string _version = "v1v2";
        public const string VersionPropertyName = "Version";
        public const string IsV1V2PropertyName = "IsV1V2";

        private string _readCommunity = "public";
        public const string ReadCommunityPropertyName = "ReadCommunity";

        private string _username = "";
        public const string UsernamePropertyName = "Username";

        private string _authenticationPassword = "";
        public const string AuthenticationPasswordPropertyName = "AuthenticationPassword";

        private bool _isAuthenticationEnabled;
        public const string IsAuthenticationEnabledPropertyName = "IsAuthenticationEnabled";

        private string _privacyPassword = "";
        public const string PrivacyPasswordPropertyName = "PrivacyPassword";

        private bool _isPrivacyEnabled;
        public const string IsPrivacyEnabledPropertyName = "IsPrivacyEnabled";

        private int _timeout = 5000;
        public const string TimeoutPropertyName = "Timeout";

        public object Clone()
        {
            // The copy is made through the public setters, so each assignment raises
            // PropertyChanged on the new instance. IsAuthenticationEnabled is set before
            // IsPrivacyEnabled. At that point the copy's privacy flag is still false, so the auth
            // setter's clearing rule changes nothing, and the source's privacy value is then
            // copied unchanged. Strings are immutable, so sharing them keeps the copy independent.
            return new SNMPSettingsViewModel()
            {
                Version = Version,
                ReadCommunity = ReadCommunity,
                Username = Username,
                AuthenticationPassword = AuthenticationPassword,
                IsAuthenticationEnabled = IsAuthenticationEnabled,
                SelectedHash = SelectedHash,
                PrivacyPassword = PrivacyPassword,
                IsPrivacyEnabled = IsPrivacyEnabled,
                SelectedEncryption = SelectedEncryption,
                Timeout = Timeout
            };
        }

        /// <summary>
        /// A new list is built on every read. In each pair the key is the value stored in
        /// SelectedHash and the second string is the label shown to the user. The default "sha512"
        /// in _selectedHash is one of these keys.
        /// </summary>
        public List<KeyValuePair<string, string>> Hashes
        {
            get
            {
                return new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("md5", "MD5"),
                    new KeyValuePair<string, string>("sha1", "SHA1"),
                    new KeyValuePair<string, string>("sha224", "SHA2 (224)"),
                    new KeyValuePair<string, string>("sha256", "SHA2 (256)"),
                    new KeyValuePair<string, string>("sha384", "SHA2 (384)"),
                    new KeyValuePair<string, string>("sha512", "SHA2 (512)")
                };
            }
        }

        public string SelectedHash
        {
            get { return _selectedHash; }
            set
            {
                // Set assigns the field and raises PropertyChanged only when the new value differs
                // from the current one.
                Set(SelectedHashPropertyName, ref _selectedHash, value);
            }
        }

        public List<KeyValuePair<string, string>> Encryptions
        {
            get
            {
                // Same shape as Hashes: the keys are what SelectedEncryption stores, and "aes" is
                // its default.
                return new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("des", "DES"),
                    new KeyValuePair<string, string>("aes", "AES")
                };
            }
        }

        public string SelectedEncryption
        {
            get { return _selectedEncryption; }
            set
            {
                Set(SelectedEncryptionPropertyName, ref _selectedEncryption, value);
            }
        }

        public string Version
        {
            get { return _version; }
            set
            {
                Set(VersionPropertyName, ref _version, value);
            }
        }

        /// <summary>
        /// Derived from Version with no field of its own. It is true only for the exact string
        /// "v1v2".
        /// </summary>
        public bool IsV1V2
        {
            get { return Version.Equals("v1v2"); }
        }

        public string ReadCommunity
        {
            get { return _readCommunity; }
            set
            {
                Set(ReadCommunityPropertyName, ref _readCommunity, value);
            }
        }

        public string Username
        {
            get { return _username; }
            set
            {
                Set(UsernamePropertyName, ref _username, value);
            }
        }

        public string AuthenticationPassword
        {
            get { return _authenticationPassword; }
            set
            {
                Set(AuthenticationPasswordPropertyName, ref _authenticationPassword, value);
            }
        }

        public bool IsAuthenticationEnabled
        {
            get { return _isAuthenticationEnabled; }
            set
            {
                // Set runs first, so the check below reads the new value. Turning authentication
                // off while privacy is on also turns privacy off. For example, auth true and
                // privacy true, followed by auth set to false, leaves both false. Turning
                // authentication on leaves privacy alone.
                Set(IsAuthenticationEnabledPropertyName, ref _isAuthenticationEnabled, value);

                if (!IsAuthenticationEnabled && IsPrivacyEnabled) {
                    IsPrivacyEnabled = IsAuthenticationEnabled;
                }
            }
        }

        public string PrivacyPassword
        {
            get { return _privacyPassword; }
            set
            {
                Set(PrivacyPasswordPropertyName, ref _privacyPassword, value);
            }
        }

        public bool IsPrivacyEnabled
        {
            get { return _isPrivacyEnabled; }
            set
            {
                Set(IsPrivacyEnabledPropertyName, ref _isPrivacyEnabled, value);
            }
        }

        public int Timeout
        {
            get { return _timeout; }
            set
            {
                Set(TimeoutPropertyName, ref _timeout, value);
            }
        }

        private RelayCommand<string> _setVersionCommand;

        public RelayCommand<string> SetVersionCommand
            => _setVersionCommand ?? (_setVersionCommand = new RelayCommand<string>(ExecuteSetVersionCommand));

        /// <summary>
        /// The view supplies the version string as the command parameter, and it is stored
        /// unchanged.
        /// </summary>
        private void ExecuteSetVersionCommand(string version)
        {
            Version = version;
        }

        private RelayCommand<object> _authenticationPasswordChangedCommand;

        public RelayCommand<object> AuthenticationPasswordChangedCommand
            => _authenticationPasswordChangedCommand ?? (_authenticationPasswordChangedCommand = new RelayCommand<object>(ExecuteAuthenticationPasswordChangedCommand));

        /// <summary>
        /// PasswordBox.Password is not a dependency property, so it cannot be bound. The view
        /// passes the box itself and the text is copied out. A parameter that is not a PasswordBox
        /// makes the cast throw InvalidCastException.
        /// </summary>
        private void ExecuteAuthenticationPasswordChangedCommand(object parameter) {
            AuthenticationPassword = ((PasswordBox)parameter).Password;
        }

        private RelayCommand<object> _privacyPasswordChangedCommand;

        public RelayCommand<object> PrivacyPasswordChangedCommand
            => _privacyPasswordChangedCommand ?? (_privacyPasswordChangedCommand = new RelayCommand<object>(ExecutePrivacyPasswordChangedCommand));

        private void ExecutePrivacyPasswordChangedCommand(object parameter)
        {
            // Same pattern as the authentication password, but it fills PrivacyPassword.
            PrivacyPassword = ((PasswordBox)parameter).Password;
        }

        /// <summary>
        /// Writes a single Information entry with one setting per line.
        /// </summary>
        public void LogSettings()
        {
            // The community and the authentication password are written only as a mask, or as
            // blank when empty. The privacy password is not logged at all.
            Log.Information(
    "SNMP Settings" +
    "\nSNMP Version: " + Version +
    "\nRead community: " + (string.IsNullOrEmpty(ReadCommunity) ? "" : "********") +
    "\nUsername: " + Username +
    "\nPassword: " + (string.IsNullOrEmpty(AuthenticationPassword) ? "" : "********") +
    $"\nAuthentication: {IsAuthenticationEnabled}\n" +
    "Hash: " + SelectedHash + "\n" +
    $"Privacy: {IsPrivacyEnabled}\n" +
    "Encryption: " + SelectedEncryption + "\n"
    );
        }
    }

}
