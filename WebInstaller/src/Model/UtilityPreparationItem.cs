/*
 * Tracks the preparation of one utility for display: its status, its download percentage, a text
 * built from both, and whether work is still in progress, plus a command that starts the utility's
 * executable. Assigning Status raises notifications for Status, StatusText and
 * IsPreparationOngoing. It then broadcasts a toggle message so listeners can recompute the overall
 * preparation state.
 */
using System;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using WebInstaller.Messages;

namespace WebInstaller.Model
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using GalaSoft.MvvmLight.Messaging;

    public class UtilityPreparationItem : ViewModelBase
    {
        private UtilityPreparationStatus _status;
        private RelayCommand _runCommand;

        public UtilityPreparationItem(Utility utility, UtilityPreparationStatus status)
        {
            this.Utility = utility;
            this._status = status;
        }

        public UtilityPreparationItem(Utility utility) : this(utility, UtilityPreparationStatus.PENDING)
        {
        }

        public Utility Utility { get; set; }

        /// <summary>
        /// Raises no notification of its own; StatusText shows a new value once Status is assigned
        /// again, since that setter raises StatusText.
        /// </summary>
        public float DownloadPercentage { get; set; }

        public const string StatusPropertyName = "Status";

        public UtilityPreparationStatus Status
        {
            get
            {
                return _status;
            }

            set
            {
                Set(StatusPropertyName, ref _status, value);
                // These two notifications and the message fire on every assignment, even when Set
                // saw no change, so re-assigning DOWNLOADING refreshes the percentage shown in
                // StatusText.
                base.RaisePropertyChanged(StatusTextPropertyName);
                base.RaisePropertyChanged(IsPreparationOngoingPropertyName);

                this.SendToggleUtilityPreparationStatusMessage();
            }
        }

        public const string StatusTextPropertyName = "StatusText";

        public string StatusText
        {
            get
            {
                var fieldInfo = Status.GetType().GetField(Status.ToString());
                var attributes = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
                var statusText = attributes.Length > 0 ? attributes[0].Description : string.Empty;

                // Only DOWNLOADING appends the percentage: a description D with a percentage of
                // 42.5 gives "D 42.5%".
                if (Status == UtilityPreparationStatus.DOWNLOADING)
                {
                    return $"{statusText} {DownloadPercentage}%";
                }
                else
                {
                    return statusText;
                }
            }
        }

        public const string IsPreparationOngoingPropertyName = "IsPreparationOngoing";

        public bool IsPreparationOngoing
        {
            // PENDING counts as ongoing, so an item built with the one-argument constructor starts
            // out ongoing.
            get => Status == UtilityPreparationStatus.PENDING ||
                   Status == UtilityPreparationStatus.DOWNLOADING ||
                   Status == UtilityPreparationStatus.EXTRACTING;
        }


        public RelayCommand RunCommand
        {
            get
            {
                // Created on first access and cached, so every binding shares one command
                // instance.
                return this._runCommand ?? (this._runCommand = new RelayCommand(() =>
                {
                    if (this.Utility.ExecutablePath.ToLower().Contains("wifisetuptool")) {
                        // The path is matched case-insensitively anywhere in it, and the current
                        // culture's two-letter language code is passed in quotes, such as "en"
                        // under en-US.
                        Process.Start(this.Utility.ExecutablePath, "\"" + System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName + "\"");
                        return;
                    }
                    Process.Start(this.Utility.ExecutablePath);
                    return;
                }));
            }
        }

        private void SendToggleUtilityPreparationStatusMessage()
        {
            Messenger.Default.Send(GenericActionMessage.TOGGLEUTILITYPREPARATIONSTATUS);
        }
    }

}
