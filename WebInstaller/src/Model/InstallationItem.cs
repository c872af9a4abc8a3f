/*
 * Tracks one component's progress through installation for display. Assigning Status raises
 * notifications for the derived StatusText and IsInstallationOngoing, then broadcasts
 * TOGGLEINSTALLATIONSTATUS so listeners can re-check overall progress. The constructors set the
 * field directly and send nothing.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Linq;
using WebInstaller.Messages;

namespace WebInstaller.Model
{
    public class InstallationItem : ViewModelBase
    {

        public const string StatusPropertyName = "Status";
        private InstallationStatus _status;

        public const string StatusTextPropertyName = "StatusText";

        public const string IsInstallationOngoingPropertyName = "IsInstallationOngoing";

        public InstallationItem(Component component, InstallationStatus status)
        {
            this.Component = component;
            this._status = status;
        }

        public InstallationItem(Component component) : this(component, InstallationStatus.PENDING)
        {
        }

        public Component Component { get; set; }

        /// <summary>
        /// Not observable on its own. A new value appears in StatusText only when Status is
        /// assigned again, because only that assignment raises StatusText.
        /// </summary>
        public float DownloadPercentage { get; set; }

        public InstallationStatus Status
        {
            get
            {
                return this._status;
            }
            set
            {
                this.Set(StatusPropertyName, ref this._status, value);
                this.RaisePropertyChanged(StatusTextPropertyName);
                this.RaisePropertyChanged(IsInstallationOngoingPropertyName);
                this.SendToggleInstallationStatusMessage();
            }
        }

        public string StatusText
        {
            get
            {
                // Reads the Description attribute on the Status enum member; a
                // LocalizedDescriptionAttribute resolves its text from resources. A member without
                // one gives an empty string.
                Type type = this.Status.GetType();
                System.Reflection.FieldInfo field = type.GetField(this.Status.ToString());
                var attrs = (System.ComponentModel.DescriptionAttribute[])field.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);

                var text = (attrs.Length == 0)
                    ? string.Empty
                    : attrs.First().Description;

                if (this.Status == InstallationStatus.DOWNLOADING)
                {
                    // While downloading, the percentage is appended, e.g. text T and 42.5 give "T
                    // 42.5%".
                    return string.Format("{0} {1}%", text, this.DownloadPercentage);
                }

                return text;
            }
        }

        public bool IsInstallationOngoing
        {
            get
            {
                // PENDING counts as ongoing, so a freshly created item reports ongoing before any
                // work starts.
                return this.Status == InstallationStatus.PENDING || this.Status == InstallationStatus.DOWNLOADING || this.Status == InstallationStatus.INSTALLING;
            }
        }

        private void SendToggleInstallationStatusMessage()
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(GenericActionMessage.TOGGLEINSTALLATIONSTATUS);
        }
    }
}
