using System.IO;
using System.Linq;
using System.Threading;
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
        /// <summary>
        /// Puts the cameras on the network (IP address, model name, LC-media flag, camera ID) and scans.
        /// </summary>
        private static MainWindowViewModel Scan(params string[] cameras)
        {
            File.WriteAllLines("cameras.txt", cameras);
            var viewModel = MainWindowViewModel.Instance;
            WaitUntilIdle(viewModel);
            viewModel.ScanDeviceCommand.Execute(null);
            WaitUntilIdle(viewModel);
            return viewModel;
        }

        private static void WaitUntilIdle(MainWindowViewModel viewModel)
        {
            Assert.True(SpinWait.SpinUntil(() => !viewModel.IsScanning, 10000), "the scan did not end");
        }

        [Fact]
        public void ScanDevice_ListsTheCamerasFound()
        {
            var viewModel = Scan("127.0.1.1,CAM-100,0,ID-1", "127.0.1.2,LC-200,1,ID-2", "127.0.1.3,,0,ID-3");

            Assert.Equal(new[] { "127.0.1.1", "127.0.1.2" }, viewModel.Devices.Select(q => q.IPAddress));
            var camera = viewModel.Devices[0];
            var lcMedia = viewModel.Devices[1];
            Assert.Equal(("CAM-100", "ID-1", false), (camera.ModelName, camera.CameraID, camera.IsLCMedia));
            Assert.Equal(("LC-200", "ID-2", true), (lcMedia.ModelName, lcMedia.CameraID, lcMedia.IsLCMedia));
            Assert.All(viewModel.Devices, q => Assert.Equal(("H264", "YUY2"), (q.StreamSettingName, q.OutputSettingName)));
            Assert.Equal(new[] { "HEVC", "H264" }, camera.StreamSettingItems.Select(q => q.Name));
            Assert.Equal(new[] { "H264" }, lcMedia.StreamSettingItems.Select(q => q.Name));
        }
    }
}
