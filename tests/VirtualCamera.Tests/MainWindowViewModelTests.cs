/*
 * Tests the main window's view model end to end. Each test writes cameras.txt to set which cameras
 * a scan or manual add will find, runs the bound commands, and checks the device list and the
 * settings XML file. All tests share MainWindowViewModel.Instance and the files in the working
 * directory, so the helpers wait until no scan is running before and after starting one. Each test
 * uses its own 127.0.x address range, so lookups by address are unambiguous.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using VirtualCamera.ViewModels;
using Xunit;

namespace VirtualCamera.Tests
{
    /// <summary>
    /// The jobs of the main window, through MainWindowViewModel.Instance as the window binds it,
    /// with the ViscaLib stand-in's cameras.txt as the cameras on the network.
    /// </summary>
    public class MainWindowViewModelTests
    {
        // The program's settings file: on Linux its Windows path is a file name in the working directory.
        private const string SettingsFile = "C:\\Contoso\\Virtual Camera 2.0\\SavedDeviceItems.xml";

        /// <summary>
        /// Puts the cameras on the network (IP address, model name, LC-media flag, camera ID) and scans.
        /// </summary>
        private static MainWindowViewModel Scan(params string[] cameras)
        {
            File.WriteAllLines("cameras.txt", cameras);
            var viewModel = MainWindowViewModel.Instance;
            // Waiting first lets any scan already under way finish, so this command does not
            // overlap it.
            WaitUntilIdle(viewModel);
            viewModel.ScanDeviceCommand.Execute(null);
            // The command's return is not treated as the end of the scan; results are read only
            // after IsScanning turns false.
            WaitUntilIdle(viewModel);
            return viewModel;
        }

        /// <summary>
        /// Sets the two inputs that the add command reads and runs it without waiting, so each
        /// caller decides whether to wait.
        /// </summary>
        private static MainWindowViewModel AddDevice(string ipAddress, bool isLCDevice)
        {
            var viewModel = MainWindowViewModel.Instance;
            WaitUntilIdle(viewModel);
            viewModel.ManualIPAddress = ipAddress;
            viewModel.IsLCDeviceCheck = isLCDevice;
            viewModel.AddDeviceCommand.Execute(null);
            return viewModel;
        }

        private static void WaitUntilIdle(MainWindowViewModel viewModel)
        {
            // SpinUntil returns false after 10 000 ms if IsScanning is still true, so a stuck scan
            // fails the assertion instead of hanging the test run.
            Assert.True(SpinWait.SpinUntil(() => !viewModel.IsScanning, 10000), "the scan did not end");
        }

        [Fact]
        public void ScanDevice_ListsTheCamerasFound()
        {
            // The third camera has an empty model name and is expected to be left out of the list.
            var viewModel = Scan("127.0.1.1,CAM-100,0,ID-1", "127.0.1.2,LC-200,1,ID-2", "127.0.1.3,,0,ID-3");

            Assert.Equal(new[] { "127.0.1.1", "127.0.1.2" }, viewModel.Devices.Select(q => q.IPAddress));
            var camera = viewModel.Devices[0];
            var lcMedia = viewModel.Devices[1];
            Assert.Equal(("CAM-100", "ID-1", false), (camera.ModelName, camera.CameraID, camera.IsLCMedia));
            Assert.Equal(("LC-200", "ID-2", true), (lcMedia.ModelName, lcMedia.CameraID, lcMedia.IsLCMedia));
            // Every found device starts with H264 streaming and YUY2 output.
            Assert.All(viewModel.Devices, q => Assert.Equal(("H264", "YUY2"), (q.StreamSettingName, q.OutputSettingName)));
            // A camera that is not LC media offers HEVC and H264, while an LC media camera offers
            // only H264.
            Assert.Equal(new[] { "HEVC", "H264" }, camera.StreamSettingItems.Select(q => q.Name));
            Assert.Equal(new[] { "H264" }, lcMedia.StreamSettingItems.Select(q => q.Name));
        }

        [Fact]
        public void AddDevice_ListsTheCameraWithTheModelNameItGives()
        {
            // The camera is put on the network before the add, so the lookup can find its model
            // name and ID.
            File.WriteAllLines("cameras.txt", new[] { "127.0.2.1,CAM-300,0,ID-4" });
            var viewModel = AddDevice("127.0.2.1", false);
            // Waiting lets the lookup for a non-LC address finish before the list is read.
            WaitUntilIdle(viewModel);

            // Single also fails if the address was listed twice.
            var device = viewModel.Devices.Single(q => q.IPAddress == "127.0.2.1");
            Assert.Equal(("CAM-300", "ID-4", "H264"), (device.ModelName, device.CameraID, device.StreamSettingName));
            Assert.Equal(new[] { "HEVC", "H264" }, device.StreamSettingItems.Select(q => q.Name));
        }

        [Fact]
        public void AddDevice_LCDeviceListedAtOnce_EmptyAddressAddsNothing()
        {
            File.WriteAllLines("cameras.txt", new[] { "127.0.2.2,LC-400,1,ID-5" });
            // No wait here, because an LC device is expected in the list as soon as the command
            // returns.
            var viewModel = AddDevice("127.0.2.2", true);

            var device = viewModel.Devices.Single(q => q.IPAddress == "127.0.2.2");
            // The model name is the fixed label "LC-Device", not the LC-400 from the camera list,
            // while the camera ID still comes from the lookup.
            Assert.Equal(("LC-Device", "ID-5", true), (device.ModelName, device.CameraID, device.IsLCMedia));
            Assert.Equal(new[] { "H264" }, device.StreamSettingItems.Select(q => q.Name));

            var count = viewModel.Devices.Count;
            // An empty address must neither start a lookup nor add an entry; both are checked
            // right after the command.
            AddDevice("", false);
            Assert.False(viewModel.IsScanning);
            Assert.Equal(count, viewModel.Devices.Count);
        }

        [Fact]
        public void CheckDevice_UnchecksTheOthers()
        {
            var viewModel = Scan("127.0.3.1,CAM-100,0,ID-1", "127.0.3.2,CAM-100,0,ID-2");
            var first = viewModel.Devices[0];
            var second = viewModel.Devices[1];

            // IsChecked is set first, as a bound check box would do, and the command is then given
            // the device that changed.
            first.IsChecked = true;
            viewModel.CheckDeviceCommand.Execute(first);
            Assert.True(viewModel.IsKeyConfigEnable);

            second.IsChecked = true;
            viewModel.CheckDeviceCommand.Execute(second);
            // Checking a second device clears the first, so only one stays checked.
            Assert.Equal((false, true), (first.IsChecked, second.IsChecked));

            // Unchecking the only checked device turns key configuration off again.
            second.IsChecked = false;
            viewModel.CheckDeviceCommand.Execute(second);
            Assert.False(viewModel.IsKeyConfigEnable);
        }

        [Fact]
        public void DeviceSettings_AreKeptAndGivenBackWhenTheCameraIsFoundAgain()
        {
            // File.Delete does not throw for a missing file, so the test always starts with no
            // saved settings.
            File.Delete(SettingsFile);
            var viewModel = Scan("127.0.4.1,CAM-100,0,ID-1");
            var device = viewModel.Devices.Single();

            device.Account = "admin";
            device.Password = "secret";
            device.AudioDelayTime = 200;
            // Account, password and delay are saved by this explicit call, while the stream and
            // output choices below are expected to be saved just by being set.
            viewModel.SaveDeviceSetting(device);
            device.StreamSetting = viewModel.StreamSettings.Single(q => q.Name == "HEVC");
            device.OutputSetting = viewModel.OutputSettings.Single(q => q.Name == "NV12");

            // A new instance acts as a restart: it should find the camera again through
            // cameras.txt and restore every saved value onto a new device object.
            var restarted = new MainWindowViewModel();
            WaitUntilIdle(restarted);
            var found = restarted.Devices.Single();
            // NotSame shows that the values were read back from the file, not carried over by a
            // shared object.
            Assert.NotSame(device, found);
            Assert.Equal(("HEVC", "NV12", "admin", "secret", 200), (found.StreamSettingName, found.OutputSettingName, found.Account, found.Password, found.AudioDelayTime));
        }

        [Fact]
        public void DamagedSettingsFile_LeavesTheDefaults_AndIsWrittenAnew()
        {
            // The file stops in the middle of an element, so it is not well-formed XML.
            File.WriteAllText(SettingsFile, "<Root><Item><IPAddress>127.0.5.1");
            File.WriteAllLines("cameras.txt", new[] { "127.0.5.1,CAM-100,0,ID-1" });

            var restarted = new MainWindowViewModel();
            WaitUntilIdle(restarted);
            var found = restarted.Devices.Single();
            // Unreadable settings leave the defaults: H264, YUY2 and an empty account.
            Assert.Equal(("H264", "YUY2", ""), (found.StreamSettingName, found.OutputSettingName, found.Account));

            // Changing only the output setting is expected to rewrite the file, with one Item per
            // device identified by IPAddress.
            found.OutputSetting = restarted.OutputSettings.Single(q => q.Name == "NV12");
            // XElement.Load throws on malformed XML, so a successful load here also shows that the
            // damaged file was replaced.
            var saved = XElement.Load(SettingsFile).Elements("Item").Single(q => (string)q.Element("IPAddress") == "127.0.5.1");
            Assert.Equal("NV12", (string)saved.Element("OutputSettingName"));
        }
    }
}
