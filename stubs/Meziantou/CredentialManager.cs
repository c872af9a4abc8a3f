// Stand-in for Meziantou.Framework.Win32 (the Windows credential store; only a net10 build is
// served). Credentials are kept in memory for the life of the process; no prompt is shown.
using System;
using System.Collections.Generic;

namespace Meziantou.Framework.Win32
{
    public enum CredentialType
    {
        Generic = 1
    }

    public enum CredentialPersistence
    {
        LocalMachine = 2
    }

    public enum CredentialSaveOption
    {
        Unselected,
        Selected
    }

    public class Credential
    {
        /// <summary>
        /// Keeps only the user name and password, where the library's Credential also exposes the
        /// type, application name and comment given here.
        /// </summary>
        public Credential(CredentialType credentialType, string applicationName, string userName, string password, string comment)
        {
            this.UserName = userName;
            this.Password = password;
        }

        public string UserName { get; }

        public string Password { get; }
    }

    public class CredentialResult
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public CredentialSaveOption CredentialSaved { get; set; }
    }

    public static class CredentialManager
    {
        private static readonly Dictionary<string, Credential> Store = new Dictionary<string, Credential>();

        public static Credential ReadCredential(string applicationName)
        {
            lock (Store)
            {
                return Store.TryGetValue(applicationName, out Credential credential) ? credential : null;
            }
        }

        /// <summary>
        /// The persistence argument is ignored.
        /// </summary>
        public static void WriteCredential(string applicationName, string userName, string password, CredentialPersistence persistence)
        {
            lock (Store)
            {
                Store[applicationName] = new Credential(CredentialType.Generic, applicationName, userName, password, "");
            }
        }

        public static void DeleteCredential(string applicationName)
        {
            lock (Store)
            {
                Store.Remove(applicationName);
            }
        }

        /// <summary>
        /// There is no Windows credential dialog here: the prompt is cancelled.
        /// </summary>
        public static CredentialResult PromptForCredentials(IntPtr owner, string captionText, string messageText, string userName, CredentialSaveOption saveCredential)
        {
            return null;
        }
    }
}
