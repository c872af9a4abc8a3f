/*
 * Represents one installable utility as a bindable view model: descriptive fields, a selection
 * flag and an ARM-support flag, plus read-only values derived from Status and Prerequisites.
 * Changing the selection raises change notification and then broadcasts two toggle messages on the
 * default messenger, so other listeners can react to the new choice. A non-empty Prerequisites
 * list blocks checking and replaces the status description with a not-met text.
 */
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WebInstaller.Model
{
    using System.ComponentModel;
    using System.Windows;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Messaging;
    using WebInstaller.Messages;

    public class Utility : ViewModelBase
    {
        private bool _isSelected;
        private bool _isArmSupported;

        public string Id { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        public string PackageUrl { get; set; }

        public string ExecutablePath { get; set; }

        public DeviceModel DeviceModel { get; set; }

        public string Description { get; set; }

        public DeviceSeries Series { get; set; }

        public InstallationStatus Status { get; set; }

        public event PropertyChangedEventHandler changeProp;

        private void OnPropertyChange(string propertyName = null)
        {
            changeProp?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public const string IsSelectedPropertyName = "IsSelected";

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }

            set
            {
                // Set notifies only when the value actually changes, but the messages below are
                // sent on every assignment, including a repeat of the same value.
                Set(IsSelectedPropertyName, ref _isSelected, value);

                this.SendToggleDeviceSelectionMessage();
            }
        }

        /// <summary>
        /// Starts empty; each entry is a prerequisite still outstanding, so any entry makes the
        /// utility uncheckable and changes StatusText.
        /// </summary>
        public IList<Prerequisite> Prerequisites { get; set; } = new List<Prerequisite>();

        public const string IsArmSupportedPropertyName = "IsArmSupported";

        public bool IsArmSupported
        {
            get
            {
                return _isArmSupported;
            }

            set
            {
                Set(IsArmSupportedPropertyName, ref _isArmSupported, value);
            }
        }

        public const string IsCheckablePropertyName = "IsCheckable";

        /// <summary>
        /// Both conditions must hold: an INSTALLED utility, or one with any outstanding
        /// prerequisite, cannot be checked.
        /// </summary>
        public bool IsCheckable => Status != InstallationStatus.INSTALLED && Prerequisites.Count <= 0;

        public const string IsStatusTextShownPropertyName = "IsStatusTextShown";

        public bool IsStatusTextShown => Status != InstallationStatus.NONE &&
                    Prerequisites.Count > 0;

        public const string StatusTextPropertyName = "StatusText";

        public string StatusText
        {
            get
            {
                if (Prerequisites.Count > 0)
                {
                    return LocalizationResources.Resource.PREREQUISITES_NOT_MET;
                }

                // Reads the DescriptionAttribute on the Status enum member; a member without one
                // yields an empty string.
                var fieldInfo = Status.GetType().GetField(Status.ToString());
                var attributes = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
                return attributes.Length > 0 ? attributes[0].Description : string.Empty;
            }
        }

        public bool ArePrerequisitesMet => Prerequisites.Count <= 0;

        public string PrerequisitesText
        {
            get
            {
                // For prerequisites named A and B this yields the PREREQUISITES resource text
                // followed by " A, B"; an empty list leaves just the resource text and a trailing
                // space.
                var prerequisitesJoined = string.Join(", ", Prerequisites.Select(p => p.Name));
                return LocalizationResources.Resource.PREREQUISITES + " " + prerequisitesJoined;
            }
        }

        private void SendToggleDeviceSelectionMessage()
        {
            Messenger.Default.Send(GenericActionMessage.TOGGLECOMPONENTSELECTION);
            Messenger.Default.Send(GenericActionMessage.TOGGLEUTILITYSELECTION);
        }
    }
}
