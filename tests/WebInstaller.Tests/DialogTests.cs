/*
 * Checks two dialog view models. The first test sends custom devices over the default messenger
 * and expects the device selection list to add a new one once and select it. The second builds the
 * data collection dialog twice: once beside the shipped text, and once in an empty folder, where
 * every text is expected to be empty.
 */
using System;
using System.IO;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using WebInstaller.Messages;
using WebInstaller.Model;
using WebInstaller.ViewModel;
using Xunit;

namespace WebInstaller.Tests
{
    [Collection("CurrentDirectory")]
    public class DialogTests
    {
        [Fact]
        public void CustomDeviceReachesTheDevicePageSelectedAndOnlyOnce()
        {
            var devices = new ViewModelLocator().DeviceSelectionViewModel;
            var series = new DeviceSeries { Name = "P-3000 Series" };
            var found = new DeviceModel("P-3145 MFP", "192.0.2.20") { Series = series };
            devices.DiscoveredModels.Add(found);
            var catalogueModel = new DeviceModel { Name = "P-3145 MFP", Series = series };

            // The dialog sends a copy of the chosen catalogue model at the address the user gave.
            var custom = (DeviceModel)catalogueModel.Clone();
            custom.Address = "192.0.2.21";
            Messenger.Default.Send(new AddCustomDeviceMessage(custom));
            // This copy equals the discovered model by name, address and series, so the first
            // assertion expects no second entry, and the existing one ends up selected.
            var again = (DeviceModel)catalogueModel.Clone();
            again.Address = "192.0.2.20";
            Messenger.Default.Send(new AddCustomDeviceMessage(again));

            Assert.Equal(new[] { found, custom }, devices.DiscoveredModels);
            Assert.True(custom.IsSelected);
            Assert.True(found.IsSelected);
            Assert.True(devices.HasSelectedModels);
        }

        [Fact]
        public void DataCollectionTermsAreReadFromTheShippedText()
        {
            string previous = Directory.GetCurrentDirectory();
            DataCollectionDialogViewModel shipped;
            try
            {
                // The dialog is expected to find its text relative to the current directory, so
                // that directory is pointed at the test output folder and restored in finally.
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                shipped = new DataCollectionDialogViewModel();
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }
            DataCollectionDialogViewModel missing;
            // No text exists in an empty folder; the constructor must still succeed and leave
            // every field empty.
            using (new WorkingFolder())
            {
                missing = new DataCollectionDialogViewModel();
            }

            Assert.Equal("Data collection", shipped.Title);
            Assert.StartsWith("Some components send", shipped.Intro);
            Assert.StartsWith("The information helps", shipped.Intro2);
            Assert.StartsWith("No documents", shipped.Intro3);
            // Main is expected to contain exactly one CRLF line break.
            Assert.Equal(2, shipped.Main.Split(new[] { "\r\n" }, StringSplitOptions.None).Length);
            Assert.Equal("", missing.Title + missing.Intro + missing.Intro2 + missing.Intro3 + missing.Main);
        }
    }
}
