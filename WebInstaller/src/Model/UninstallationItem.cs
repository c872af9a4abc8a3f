/*
 * Tracks one component's progress through uninstallation for display. Assigning Status raises
 * notifications for the derived StatusText and IsUninstallationOngoing, then broadcasts
 * TOGGLEUNINSTALLATIONSTATUS so listeners can re-check overall progress. The constructors set the
 * field directly and send nothing.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Linq;
using WebInstaller.Messages;

namespace WebInstaller.Model
{
    public class UninstallationItem : ViewModelBase
    {

        public const string StatusPropertyName = "Status";
        private UninstallationStatus _status;

        public const string StatusTextPropertyName = "StatusText";

        public const string IsUninstallationOngoingPropertyName = "IsUninstallationOngoing";

        public UninstallationItem(Component component, UninstallationStatus status)
        {
            this.Component = component;
            this._status = status;
        }

        public UninstallationItem(Component component) : this(component, UninstallationStatus.PENDING)
        {
        }

        public Component Component { get; set; }

        public UninstallationStatus Status
        {
            get
            {
                return this._status;
            }
            set
            {
                this.Set(StatusPropertyName, ref this._status, value);
                this.RaisePropertyChanged(StatusTextPropertyName);
                this.RaisePropertyChanged(IsUninstallationOngoingPropertyName);
                this.SendToggleUninstallationStatusMessage();
            }
        }

        public string StatusText
        {
            get
            {
                // Looks up the Description attribute on the Status enum member; a localized
                // subtype reads its text from resources. A member without one gives an empty
                // string, and no percentage is appended here.
                Type type = this.Status.GetType();
                System.Reflection.FieldInfo field = type.GetField(this.Status.ToString());
                var attrs = (System.ComponentModel.DescriptionAttribute[])field.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);

                if (attrs.Length == 0)
                {
                    return string.Empty;
                }

                return attrs.First().Description;
            }
        }

        public bool IsUninstallationOngoing
        {
            get
            {
                // PENDING and UNINSTALLING count as ongoing, so a new item reports ongoing before
                // any work starts.
                return this.Status == UninstallationStatus.PENDING || this.Status == UninstallationStatus.UNINSTALLING;
            }
        }

        private void SendToggleUninstallationStatusMessage()
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(GenericActionMessage.TOGGLEUNINSTALLATIONSTATUS);
        }
    }
}
