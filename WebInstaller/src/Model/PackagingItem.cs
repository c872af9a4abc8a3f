/*
 * Tracks one component's progress through packaging for display. Assigning Status raises
 * notifications for the derived StatusText and IsPackagingOngoing, then broadcasts
 * TOGGLEPACKAGINGSTATUS so listeners can re-check overall progress. The constructors set the field
 * directly and send nothing.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Linq;
using WebInstaller.Messages;

namespace WebInstaller.Model
{
    public class PackagingItem : ViewModelBase
    {

        public const string StatusPropertyName = "Status";
        private PackagingStatus _status;

        public const string StatusTextPropertyName = "StatusText";

        public const string IsPackagingOngoingPropertyName = "IsPackagingOngoing";

        public PackagingItem(Component component, PackagingStatus status)
        {
            this.Component = component;
            this._status = status;
        }

        public PackagingItem(Component component) : this(component, PackagingStatus.PENDING)
        {
        }

        public Component Component { get; set; }

        /// <summary>
        /// Not observable on its own. It appears in StatusText only when Status is assigned again,
        /// because only that assignment raises StatusText.
        /// </summary>
        public float DownloadPercentage { get; set; }

        public PackagingStatus Status
        {
            get
            {
                return this._status;
            }
            set
            {
                this.Set(StatusPropertyName, ref this._status, value);
                this.RaisePropertyChanged(StatusTextPropertyName);
                this.RaisePropertyChanged(IsPackagingOngoingPropertyName);
                this.SendTogglePackagingStatusMessage();
            }
        }

        public string StatusText
        {
            get
            {
                // Takes the text from the Status enum member's Description attribute, which may be
                // localized. A member without one gives an empty string.
                Type type = this.Status.GetType();
                System.Reflection.FieldInfo field = type.GetField(this.Status.ToString());
                var attrs = (System.ComponentModel.DescriptionAttribute[])field.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);

                var text = (attrs.Length == 0)
                    ? string.Empty
                    : attrs.First().Description;

                if (this.Status == PackagingStatus.DOWNLOADING)
                {
                    // During download the percentage is appended, e.g. text T and 42.5 give "T
                    // 42.5%".
                    return string.Format("{0} {1}%", text, this.DownloadPercentage);
                }

                return text;
            }
        }

        public bool IsPackagingOngoing
        {
            get
            {
                // PENDING counts as ongoing, so a new item reports ongoing before packaging
                // starts.
                return this.Status == PackagingStatus.PENDING || this.Status == PackagingStatus.DOWNLOADING || this.Status == PackagingStatus.PACKAGING;
            }
        }

        private void SendTogglePackagingStatusMessage()
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(GenericActionMessage.TOGGLEPACKAGINGSTATUS);
        }

        public override string ToString()
        {
            // Shows the item by its component's name wherever it is converted to a string. A null
            // Component makes this throw.
            return this.Component.Name;
        }
    }
}
