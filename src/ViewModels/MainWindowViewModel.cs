/*
 * View model for a WPF window that finds network cameras through the native ViscaLib search, keeps
 * the chosen ones in Devices, and stores per-device settings in an XML file keyed by IP address.
 * Applying a checked device builds an RTSP address and restarts two driver devices. It then starts
 * three threads: a server thread that keeps a native hw_decode thread running and feeds frames and
 * audio into DriverInterface, a thread that sends a camera command about every half second, and a
 * loopback TCP listener. The static flags running and thread_running are shared by all of these
 * threads and are the only way they are told to stop. Init fills the setting lists and loads saved
 * settings before the first scan, so scanned devices can be merged with saved values.
 */
using DriverInterfaceWrapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using VirtualCamera.Helpers.Extensions;
using VirtualCamera.Helpers.Utilities;
using VirtualCamera.Models;
using VirtualCamera.Modules.MVVM;
using VirtualCamera.Views;
using ThreadState = System.Threading.ThreadState;

namespace VirtualCamera.ViewModels
{
    /// <summary>
    /// One shared instance is reached through Instance; the constructor is internal and runs Init
    /// straight away, so building the instance also starts a scan.
    /// </summary>
    class MainWindowViewModel : BaseObservableObject
    {
        /// <summary>
        /// Decode thread running DoFFMpeg; ServerThreadMain replaces it whenever it ends or the
        /// watched file changes, and ApplyOneDevice waits for it to reach Stopped.
        /// </summary>
        public static Thread ffmpegThread;
        public static Thread serverThread;
        public static Thread viscaThread;
        public static Thread commandThread;
        public static Thread searchThread;
        public static Thread addDeviceThread;
        /// <summary>
        /// Written by DoAddDevice on addDeviceThread and read by AddDevice's background task only
        /// after that thread has stopped.
        /// </summary>
        public static SearchCamItem addDeviceSearchitem;
        public static string ffmpegReso;
        public static string ffmpegFps;
        /// <summary>
        /// Set by ApplyOneDevice to "yuy2" or "nv12" and passed to hw_decode as its format string.
        /// </summary>
        public static string ffmpegFormat;

        /// <summary>
        /// Item count returned by ExecuteSearch; ScanDevice's task reads it after the search thread
        /// stops or the 60-second wait ends, and it stays at its previous value until ExecuteSearch
        /// returns.
        /// </summary>
        public static int searchCount = 0;

        /// <summary>
        /// Passed to hw_decode by pointer; ServerThreadMain and ApplyOneDevice set it to false to
        /// make the running decode return, and set it back to true before a new decode starts.
        /// </summary>
        public static bool running = false;
        /// <summary>
        /// Loop condition for the server, command and listener threads; clearing it ends all three
        /// loops.
        /// </summary>
        public static bool thread_running = false;
        /// <summary>
        /// hw_decode receives a pointer to this flag. When it is true after decoding ends, the
        /// restart dialog is shown, and ApplyConfig leaves out its success message.
        /// </summary>
        public static bool is_audio_sample_rate_changed = false;
        private static string camera_path = "192.168.0.80:8557/h264";
        /// <summary>
        /// Passed unchanged to DriverInterface.SelectDevice by InitDriverSetting.
        /// </summary>
        private static string target_device_path = "";
        /// <summary>
        /// Audio delay for the next decode, copied from the applied device (0 when it has none) and
        /// passed to hw_decode.
        /// </summary>
        private static int audioDelayTime = 0;
        public string ProductTitle => Globals.ProductTitle ?? "";

        public string ProductIcon => Globals.ProductIcon;

        public string ProductName => Globals.ProductName;

        public string ProductVersion => Globals.ProductVersion;

        /// <summary>
        /// ServerThreadMain compares this file's last write time against the previous value on each
        /// pass; any change restarts decoding.
        /// </summary>
        private static string file_path = "C:\\\\Contoso\\\\Virtual Camera 2.0\\\\to_app_file";

        /// <summary>
        /// Called by native code once for each decoded video frame. DoFFMpeg passes
        /// DriverInterface.SetData here, and the Cdecl attribute matches the native calling
        /// convention.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate bool CallbackDelegate(IntPtr data, float bytePerPixel, int width, int height);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate bool CallbackDelegateAudio(IntPtr data, int size);
        /// <summary>
        /// Blocks until decoding ends. The running and is_audio_sample_rate_changed pointers are
        /// read or written for the whole call, so the caller must keep both pinned until it
        /// returns.
        /// </summary>
        [DllImport("streaming.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int hw_decode(StringBuilder device_type, StringBuilder input_file, StringBuilder format_str, bool* running, bool* is_audio_sample_rate_changed, int audio_delay, CallbackDelegate func, CallbackDelegateAudio funcAudio);
        [DllImport("ViscaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetModelNameByIpAddress(StringBuilder ip_addr, ref SearchCamItem item);
        [DllImport("ViscaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetCameraID(StringBuilder ip_addr, ref CommandResult cmd_result);
        [DllImport("ViscaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetupIpCamera(StringBuilder model_name, StringBuilder ip_address);
        [DllImport("ViscaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ExecuteSearch();
        [DllImport("ViscaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetSearchItem(int index, ref SearchCamItem item);

        #region Singleton Instance

        /// <summary>
        /// Lazy builds the instance on the first Instance read and, in its default mode, only once
        /// even when several threads ask at the same time.
        /// </summary>
        private static readonly Lazy<MainWindowViewModel> LazyInstance = new Lazy<MainWindowViewModel>(() => new MainWindowViewModel());

        public static MainWindowViewModel Instance
        {
            get
            {
                return LazyInstance.Value;
            }
        }

        #endregion
        /// <summary>
        /// Devices shown in the list. Scans and manual adds fill it, and CheckDevice keeps at most
        /// one of its items checked.
        /// </summary>
        public BaseObservableCollection<DeviceItem> Devices { get; set; } = new BaseObservableCollection<DeviceItem>();

        public BaseObservableCollection<StreamSettingItem> StreamSettings { get; set; } = new BaseObservableCollection<StreamSettingItem>();

        public BaseObservableCollection<OutputSettingItem> OutputSettings { get; set; } = new BaseObservableCollection<OutputSettingItem>();

        /// <summary>
        /// Status starts as Init and only becomes Running if Init gets past loading without an
        /// exception.
        /// </summary>
        internal MainWindowViewModel()
        {
            Status = Status.Init;
            Init();
        }

        /// <summary>
        /// The order matters: ReadDeviceItem resolves saved setting names against StreamSettings
        /// and OutputSettings, so those must be filled first, and saved items must be loaded before
        /// ScanDevice merges them into scanned devices. If an exception occurs, it is logged and
        /// Status may stay Init.
        /// </summary>
        private void Init()
        {
            try
            {
                InitStreamSetting();
                InitOutputSetting();
                LoadDeviceSettings();
                InitDevices();

                Status = Status.Running;

                ScanDevice();
            }
            catch (Exception ex)
            {
                LogUtility.Error($"[MainWindowViewModel] Init Exception", ex, true);
            }
        }

        /// <summary>
        /// Selects the video device and then sets up audio. Either failure shows a message and
        /// returns false, and ApplyConfig then applies nothing.
        /// </summary>
        private bool InitDriverSetting()
        {
            if (!DriverInterface.SelectDevice(target_device_path))
            {
                MessageBox.Show("Failed to init video driver device!");
                Console.WriteLine("target_device_path: " + target_device_path);
                return false;
            }

            if (!DriverInterface.InitDeviceAudio())
            {
                MessageBox.Show("Failed to init audio driver device!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// ApplyOneDevice matches these names exactly to pick the RTSP port and path: "H264" gives
        /// :8557/h264 and "HEVC" gives :8554/hevc.
        /// </summary>
        private void InitStreamSetting()
        {
            StreamSettings.Add(new StreamSettingItem()
            {
                Name = "HEVC",
            });
            
            StreamSettings.Add(new StreamSettingItem()
            {
                Name = "H264",
            });
        }

        /// <summary>
        /// ApplyOneDevice sends "yuy2" for the "YUY2" item and "nv12" for any other name.
        /// </summary>
        private void InitOutputSetting()
        {
            OutputSettings.Add(new OutputSettingItem()
            {
                Name = "YUY2",
            });

            OutputSettings.Add(new OutputSettingItem()
            {
                Name = "NV12",
            });
        }

        private void InitDevices()
        {
            Devices.Clear();
        }

        /// <summary>
        /// Read once by AddDevice to choose between adding an LC device directly and looking up the
        /// model name first.
        /// </summary>
        public bool IsLCDeviceCheck
        {
            get
            {
                return _IsLCDeviceCheck;
            }
            set
            {
                _IsLCDeviceCheck = value;
                RaisePropertyChanged(nameof(IsLCDeviceCheck));
            }
        }

        bool _IsLCDeviceCheck = false;

        public ICommand ScanDeviceCommand => new RelayCommand(input => { ScanDevice(); });

        /// <summary>
        /// Runs on searchThread because ExecuteSearch blocks. The result is stored in the static
        /// searchCount for the polling task.
        /// </summary>
        static void DoExecuteSearch() {
            searchCount = ExecuteSearch();
        }

        /// <summary>
        /// Thread entry for a manual add. The start parameter must be the IP string. The looked-up
        /// model name is left in addDeviceSearchitem, where an empty name means the lookup found
        /// nothing.
        /// </summary>
        static void DoAddDevice(Object _ManualIPAddress) {
            string ManualIPAddress = (string)_ManualIPAddress;

            addDeviceSearchitem = new SearchCamItem();

            addDeviceSearchitem.ip_addr = ManualIPAddress;
            GetModelNameByIpAddress(new StringBuilder(ManualIPAddress), ref addDeviceSearchitem);

            if (addDeviceSearchitem.name != "")
            {
                Console.WriteLine("DoAddDevice(): get model name: ['" + addDeviceSearchitem.name + "']");
            }
        }

        /// <summary>
        /// Starts the native search on its own thread and returns. A background task then polls
        /// once per second for up to 60 seconds, builds a DeviceItem for each valid result and
        /// merges it with saved settings. A second call while a scan is running is ignored.
        /// </summary>
        private void ScanDevice()
        {
            if (IsScanning)
            {
                return;
            }

            IsScanningCancel = false;
            IsScanning = true;

            Devices.Clear();

            ProgressValue = 0;
            ProgressMin = 0;
            ProgressMax = 4;
            RaisePropertyChanged(nameof(ProgressMin));
            RaisePropertyChanged(nameof(ProgressMax));
            RaisePropertyChanged(nameof(ProgressValue));

            Devices.Clear();

            Console.WriteLine("Start scan");
            searchThread = new Thread(DoExecuteSearch);
            searchThread.Start();

            Task.Run(() =>
            {
                try
                {
                    // wait up to 60 seconds for search thread to finish
                    int count = 0;

                    // The loop ends when the search thread stops, when the user cancels, or after
                    // 60 passes. After a timeout, the code goes on with whatever searchCount holds
                    // at that moment.
                    while (count<60 && !IsScanningCancel)
                    {
                        if (ThreadState.Stopped == searchThread.ThreadState)
                        {
                            Console.WriteLine("Search thread stopped!");
                            break;
                        }

                        // The progress bar cycles instead of filling: with ProgressMax 4, count
                        // 1..4 gives 1..4, count 5 gives 0 and count 6 gives 1 again.
                        ProgressValue = ++count % (ProgressMax + 1);
                        RaisePropertyChanged(nameof(ProgressValue));

                        Thread.Sleep(1000);
                        Console.WriteLine("search sec: " + count );
                    }

                    // A cancel discards all results. IsScanning is still cleared by the finally
                    // block.
                    if (IsScanningCancel)
                    {
                        return;
                    }

                    Console.WriteLine($"Finish scan (count: '{searchCount}')");

                    for( int index = 0; index < searchCount ; index += 1 )
                    {
                        SearchCamItem item = new SearchCamItem();
                        GetSearchItem(index, ref item);

                        // When the search returns no name for an item, a direct lookup by its IP
                        // address is tried.
                        if (item.name == "")
                        {
                            GetModelNameByIpAddress(new StringBuilder(item.ip_addr), ref item);
                        }
                        
                        CommandResult cmd_result = new CommandResult();
                        GetCameraID(new StringBuilder(item.ip_addr), ref cmd_result);

                        Console.WriteLine("item (name: '" + item.name + "', ip: '" + item.ip_addr + "')");

                        // Items still lacking a name or an address after the lookup are left out
                        // of Devices.
                        if ((item.name.Length ==0) || (item.ip_addr.Length == 0))
                        {
                            Console.WriteLine("Skip invalid device (name: '" + item.name + "', ip: '" + item.ip_addr + "')");
                            continue;
                        }

                        DeviceItem deviceItem = new DeviceItem()
                        {
                            ModelName = item.name,
                            CameraID = cmd_result.result,
                            IPAddress = item.ip_addr
                        };

                        // Defaults are H264 and YUY2. LC media devices only get H264 among their
                        // stream choices, and LoadDeviceSetting below can override these defaults.
                        deviceItem._StreamSetting = StreamSettings?.FirstOrDefault(q => q.Name == "H264");
                        deviceItem._OutputSetting = OutputSettings?.FirstOrDefault(q => q.Name == "YUY2");
                        deviceItem.StreamSettingItems = item.is_LC_media ? StreamSettings?.Where(q => q.Name == "H264") : StreamSettings;
                        deviceItem.IsChecked = false;
                        deviceItem.IsLCMedia = item.is_LC_media;
                        deviceItem.Account = "";
                        deviceItem.Password = "";

                        // Copies saved values from the entry with the same IP address, so account,
                        // delay and setting choices come back after a rescan.
                        LoadDeviceSetting(deviceItem);
                        Devices.Add (deviceItem);
                    }
                }
                catch (Exception ex)
                {
                    LogUtility.Error($"Scan Exception", ex);
                }
                finally
                {
                    // Runs on completion, cancel and exception alike, so the progress dialog
                    // always closes.
                    IsScanning = false;
                }
            });
        }

        public ICommand StopScanCommand => new RelayCommand(input => { StopScan(); });

        /// <summary>
        /// Only raises the cancel flag. The polling task notices it within about a second and
        /// returns; nothing here stops the search thread itself.
        /// </summary>
        private void StopScan()
        {
            if (!IsScanning || IsScanningCancel)
            {
                return;
            }

            IsScanningCancel = true;
        }

        /// <summary>
        /// IsProgressDialogVisible and IsScanCancelButtonEnabled are computed from this flag, so
        /// the setter also raises their change notices.
        /// </summary>
        public bool IsScanning
        {
            get
            {
                return _IsScanning;
            }
            set
            {
                _IsScanning = value;
                RaisePropertyChanged(nameof(IsScanning));
                RaisePropertyChanged(nameof(IsProgressDialogVisible));
                RaisePropertyChanged(nameof(IsScanCancelButtonEnabled));
            }
        }

        public bool IsScanningCancel
        {
            get
            {
                return _IsScanningCancel;
            }
            set
            {
                _IsScanningCancel = value;
                RaisePropertyChanged(nameof(IsScanningCancel));
                RaisePropertyChanged(nameof(IsScanCancelButtonEnabled));
            }
        }

        bool _IsScanning = false;

        bool _IsScanningCancel = false;

        public bool IsProgressDialogVisible => IsScanning;

        public bool IsScanCancelButtonEnabled => IsScanning && !IsScanningCancel;

        /// <summary>
        /// These progress properties raise no notices themselves, which is why every writer calls
        /// RaisePropertyChanged after setting them.
        /// </summary>
        public int ProgressMin { get; set; }

        public int ProgressMax { get; set; }

        public int ProgressValue { get; set; }

        public string ManualIPAddress { get; set; }

        public ICommand AddDeviceCommand => new RelayCommand(input => { AddDevice(); });

        /// <summary>
        /// An empty address does nothing. The camera ID is fetched on the calling thread first. LC
        /// devices are added at once with a fixed model name; other devices need a model-name
        /// lookup on a separate thread, watched with the same progress and cancel flags as a scan.
        /// </summary>
        private void AddDevice()
        {
            if (string.IsNullOrEmpty(ManualIPAddress))
            {
                return;
            }

            // Keeps the checkbox state from the time of the click, because the background task
            // reads it later.
            bool is_LC_media = IsLCDeviceCheck;

            CommandResult cmdResult = new CommandResult();
            GetCameraID(new StringBuilder(ManualIPAddress), ref cmdResult);

            if (is_LC_media) {
                addDeviceSearchitem = new SearchCamItem();
                DeviceItem deviceItem = new DeviceItem()
                {
                    ModelName = "LC-Device"
                };
                deviceItem.IPAddress = ManualIPAddress ?? "";
                deviceItem.CameraID = cmdResult.result;

                deviceItem._StreamSetting = StreamSettings?.FirstOrDefault(q => q.Name == "H264");
                deviceItem._OutputSetting = OutputSettings?.FirstOrDefault(q => q.Name == "YUY2");
                deviceItem.StreamSettingItems = is_LC_media ? StreamSettings?.Where(q => q.Name == "H264") : StreamSettings;
                deviceItem.IsChecked = false;
                deviceItem.IsLCMedia = is_LC_media;
                deviceItem.Account = "";
                deviceItem.Password = "";

                LoadDeviceSetting(deviceItem);
                Devices.Add (deviceItem);
            } else {
                // Reuses the scan flags, so the progress dialog and the Stop button work for this
                // lookup as well.
                IsScanningCancel = false;
                IsScanning = true;

                ProgressValue = 0;
                ProgressMin = 0;
                ProgressMax = 4;
                RaisePropertyChanged(nameof(ProgressMin));
                RaisePropertyChanged(nameof(ProgressMax));
                RaisePropertyChanged(nameof(ProgressValue));

                addDeviceThread = new Thread(DoAddDevice);
                addDeviceThread.Start(ManualIPAddress);

                Task.Run(() =>
                {
                    try
                    {
                        // wait up to 60 seconds for add device thread to finish
                        int count = 0;
                        while (count<60 && !IsScanningCancel)
                        {
                            if (ThreadState.Stopped == addDeviceThread.ThreadState)
                            {
                                Console.WriteLine("Search thread stopped!");
                                break;
                            }

                            ProgressValue = ++count % (ProgressMax + 1);
                            RaisePropertyChanged(nameof(ProgressValue));

                            Thread.Sleep(1000);
                            Console.WriteLine("add device sec: " + count );
                        }

                        if (IsScanningCancel)
                        {
                            return;
                        }

                        Console.WriteLine("add device name: " + addDeviceSearchitem.name);

                        // Skipped when the lookup thread is still running after the 60-second
                        // wait, or when it found no model name.
                        if (ThreadState.Stopped != addDeviceThread.ThreadState || string.IsNullOrEmpty(addDeviceSearchitem.name))
                        {
                            Console.WriteLine("Skip invalid device (name: '" + addDeviceSearchitem.name + "', ip: '" + ManualIPAddress + "')");
                            return;
                        }
                        
                        DeviceItem deviceItem = new DeviceItem()
                        {
                            ModelName = addDeviceSearchitem.name
                        };

                        deviceItem.IPAddress = ManualIPAddress ?? "";
                        // cmdResult was filled before the task started and is captured here by the
                        // lambda.
                        deviceItem.CameraID = cmdResult.result;

                        deviceItem._StreamSetting = StreamSettings?.FirstOrDefault(q => q.Name == "H264");
                        deviceItem._OutputSetting = OutputSettings?.FirstOrDefault(q => q.Name == "YUY2");
                        deviceItem.StreamSettingItems = is_LC_media ? StreamSettings?.Where(q => q.Name == "H264") : StreamSettings;
                        deviceItem.IsChecked = false;
                        deviceItem.IsLCMedia = is_LC_media;
                        deviceItem.Account = "";
                        deviceItem.Password = "";

                        LoadDeviceSetting(deviceItem);
                        Devices.Add (deviceItem);
                    }
                    catch (Exception ex)
                    {
                        LogUtility.Error($"Scan Exception", ex);
                    }
                    finally
                    {
                        IsScanning = false;
                    }
                });
            }
        }

        public ICommand DeleteDeviceCommand => new RelayCommand(input => { DeleteDevice(input as DeviceItem); });

        /// <summary>
        /// Removes the device only from the visible list; its saved entry stays, so its settings
        /// come back if the same IP address is found again.
        /// </summary>
        private void DeleteDevice(DeviceItem input)
        {
            if (input == null)
            {
                return;
            }

            if (MessageBox.Show($"Confirm To Delete [{input.ModelName} ({input.IPAddress})] ?", "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Devices?.Remove(input);
            }
        }

        public ICommand CheckDeviceCommand => new RelayCommand(input => { CheckDevice(input as DeviceItem); });

        /// <summary>
        /// When more than 10 devices are checked, the device passed in is unchecked. Every other
        /// device is then unchecked, so at most the passed device stays checked. The enable flags
        /// of the two config buttons are refreshed last.
        /// </summary>
        private void CheckDevice(DeviceItem input)
        {
            if (input == null)
            {
                return;
            }

            if (Devices?.Count(q => q.IsChecked) > 10)
            {
                var deviceItem = Devices.FirstOrDefault(q => q == input);
                if (deviceItem != null)
                {
                    deviceItem.IsChecked = false;
                    deviceItem.RaisePropertyChanged(nameof(DeviceItem.IsChecked));
                }
            }

            GetFirstCheckedDevice();

            foreach (var device in Devices)
            {
                if (device != input)
                {
                    device.IsChecked = false;
                    device.RaisePropertyChanged(nameof(DeviceItem.IsChecked));
                }
            }

            RaisePropertyChanged(nameof(IsKeyConfigEnable));
            RaisePropertyChanged(nameof(IsSoundConfigEnable));
        }

        /// <summary>
        /// Returns the first checked device, or null when none is checked or the list is null.
        /// </summary>
        private DeviceItem GetFirstCheckedDevice()
        {
            var devices = Devices;
            if (devices == null)
            {
                return null;
            }

            return devices.FirstOrDefault(q => q.IsChecked);
        }

        /// <summary>
        /// True when any device is checked. CheckDevice raises its change notice, because the value
        /// depends on the devices' flags.
        /// </summary>
        public bool IsKeyConfigEnable
        {
            get
            {
                var devices = Devices;
                if (devices == null)
                {
                    return false;
                }

                return devices.Any(q => q.IsChecked);
            }
        }

        public ICommand KeyConfigCommand => new RelayCommand(input => { KeyConfig(); });

        /// <summary>
        /// The dialog is filled in only when exactly one device is checked; otherwise it opens
        /// empty. On OK, the entered account and password go to every checked device, and each one
        /// is saved.
        /// </summary>
        private void KeyConfig()
        {
            string account = null;
            string password = null;

            if (Devices?.Count(q => q.IsChecked)==1)
            {
                account = Devices?.FirstOrDefault(q => q.IsChecked)?.Account;
                password = Devices?.FirstOrDefault(q => q.IsChecked)?.Password;
            }

            KeyConfigDialog dialog = new KeyConfigDialog(account, password);
            dialog.DataContext = this;
            dialog.Owner = Application.Current.MainWindow;

            var result = dialog.ShowDialog();
            if (result == true)
            {
                account = dialog.tbAccount.Text;
                password = dialog.tbPassword.Password;

                var checkedDevices = Devices?.Where(q => q.IsChecked);
                if (checkedDevices != null)
                {
                    foreach (var checkedDevice in checkedDevices)
                    {
                        checkedDevice.Account = account;
                        checkedDevice.Password = password;
                        // Each call rewrites the whole settings file, so saving n devices writes
                        // it n times.
                        SaveDeviceSetting(checkedDevice);
                    }
                }
            }
        }

        public bool IsSoundConfigEnable
        {
            get
            {
                var devices = Devices;
                if (devices == null)
                {
                    return false;
                }

                return devices.Any(q => q.IsChecked);
            }
        }

        public ICommand SoundConfigCommand => new RelayCommand(input => { SoundConfig(); });

        /// <summary>
        /// Works like KeyConfig for the audio delay. ToInt32OrDefault converts the entered text,
        /// and the result is stored on every checked device and saved.
        /// </summary>
        private void SoundConfig()
        {
            int? delayTime = null;

            if (Devices?.Count(q => q.IsChecked) == 1)
            {
                delayTime  = Devices?.FirstOrDefault(q => q.IsChecked)?.AudioDelayTime;
            }

            var dialog = new SoundConfigDialog(delayTime);
            dialog.DataContext = this;
            dialog.Owner = Application.Current.MainWindow;

            var result = dialog.ShowDialog();
            if (result == true)
            {
                delayTime = dialog.tbDelayTime.Text.ToInt32OrDefault();

                var checkedDevices = Devices?.Where(q => q.IsChecked);
                if (checkedDevices != null)
                {
                    foreach (var checkedDevice in checkedDevices)
                    {
                        checkedDevice.AudioDelayTime = delayTime;
                        SaveDeviceSetting(checkedDevice);
                    }
                }
            }
        }

        #region 記錄已儲存的設定

        private string SavedDeviceItemPath
        {
            get
            {
                return "C:\\Contoso\\Virtual Camera 2.0\\SavedDeviceItems.xml";
            }
        }

        /// <summary>
        /// Looks for a saved entry with the same IP address. With no match, the DeviceItem object
        /// itself is added to the saved list; with a match, its values are copied into the existing
        /// entry. The whole list is then written to disk.
        /// </summary>
        internal void SaveDeviceSetting(DeviceItem deviceItem)
        {
            if (deviceItem == null)
            {
                return;
            }

            var savedDevice = SavedDeviceItems?.FirstOrDefault(q => q.IPAddress == deviceItem.IPAddress);
            if (savedDevice == null)
            {
                SavedDeviceItems.Add(deviceItem);
            }
            else
            {
                savedDevice.CopyFrom(deviceItem);
            }

            SaveDeviceSettings();
        }

        /// <summary>
        /// Copies values from the saved entry with the same IP address into a newly built device.
        /// Devices with no match are left unchanged.
        /// </summary>
        private void LoadDeviceSetting(DeviceItem deviceItem)
        {
            if (deviceItem == null)
            {
                return;
            }

            var savedDevice = SavedDeviceItems?.FirstOrDefault(q => q.IPAddress == deviceItem.IPAddress);
            if (savedDevice != null)
            {
                deviceItem.CopyFrom(savedDevice);
            }
        }

        /// <summary>
        /// An existing file is loaded only to reuse its root element. RemoveAll then empties it, so
        /// the file ends up holding exactly SavedDeviceItems. A file that cannot be read or has
        /// another root is replaced by a new "Root". Errors, such as a missing folder, are logged
        /// instead of thrown.
        /// </summary>
        private void SaveDeviceSettings()
        {
            try
            {
                var settingPath = SavedDeviceItemPath;

                XElement elementRoot = null;
                if (File.Exists(settingPath))
                {
                    try
                    {
                        elementRoot = XElement.Load(settingPath, LoadOptions.SetLineInfo);
                    }
                    catch (Exception ex)
                    {
                        LogUtility.Error($"[MainWindowViewModel] SaveDeviceSettings(Load: {settingPath}) Exception", ex);
                    }
                }

                if (elementRoot == null || elementRoot.Name != "Root")
                {
                    elementRoot = new XElement("Root");
                }

                elementRoot.RemoveAll();

                SavedDeviceItems?.ForEach(savedDeviceItem =>
                {
                    WriteDeviceItem(elementRoot, savedDeviceItem);
                });

                elementRoot.Save(settingPath);
            }
            catch (Exception ex)
            {
                LogUtility.Error($"[MainWindowViewModel] SaveDeviceSettings Exception", ex);
            }
        }

        /// <summary>
        /// Adds one "Item" element holding seven fields: CameraID, IPAddress, AudioDelayTime,
        /// Account, Password, StreamSettingName and OutputSettingName.
        /// </summary>
        private void WriteDeviceItem(XElement element, DeviceItem deviceItem)
        {
            if (element == null || deviceItem == null)
            {
                return;
            }

            var elementItem = new XElement("Item");
                elementItem.InsertNodeValue(nameof(deviceItem.CameraID), deviceItem.CameraID);
                elementItem.InsertNodeValue(nameof(deviceItem.IPAddress), deviceItem.IPAddress);
                elementItem.InsertNodeValue(nameof(deviceItem.AudioDelayTime), deviceItem.AudioDelayTime);
                elementItem.InsertNodeValue(nameof(deviceItem.Account), deviceItem.Account);
                elementItem.InsertNodeValue(nameof(deviceItem.Password), deviceItem.Password);
                elementItem.InsertNodeValue(nameof(deviceItem.StreamSettingName), deviceItem.StreamSettingName);
                elementItem.InsertNodeValue(nameof(deviceItem.OutputSettingName), deviceItem.OutputSettingName);

            element.Add(elementItem);
        }

        /// <summary>
        /// A missing or unreadable file is logged and leaves SavedDeviceItems as the empty list it
        /// starts as. A root element other than "Root" is ignored without a log entry.
        /// </summary>
        private void LoadDeviceSettings()
        {
            try
            {
                var settingPath = SavedDeviceItemPath;

                var elementRoot = XElement.Load(settingPath, LoadOptions.SetLineInfo);
                if (elementRoot.Name != "Root")
                {
                    return;
                }

                SavedDeviceItems = ReadDeviceItems(elementRoot);
            }
            catch (Exception ex)
            {
                LogUtility.Error($"[MainWindowViewModel] LoadDeviceSettings Exception", ex);
            }
        }

        /// <summary>
        /// Builds one DeviceItem per "Item" element and drops the elements ReadDeviceItem rejects.
        /// </summary>
        private List<DeviceItem> ReadDeviceItems(XElement element)
        {
            List<DeviceItem> items = new List<DeviceItem>();
            if (element != null)
            {
                element.ElementsWithoutNamespace("Item", true)?.ForEach(item =>
                {
                    var deviceItem = ReadDeviceItem(item);
                    if (deviceItem != null)
                    {
                        items.Add(deviceItem);
                    }
                }, true);
            }

            return items;
        }

        /// <summary>
        /// Returns null when ipAddress is null, because entries are matched by IP address. Setting
        /// names that match no list item leave the matching setting null.
        /// </summary>
        private DeviceItem ReadDeviceItem(XElement element)
        {
            DeviceItem deviceItem = null;
            if (element == null)
            {
                return deviceItem;
            }

            string cameraID = element?.GetElementValueWithoutNamespace("CameraID");
            string ipAddress = element?.GetElementValueWithoutNamespace("IPAddress");
            int? audioDelayTime = element?.GetElementValueWithoutNamespace("AudioDelayTime").ToInt32OrDefault();
            string account = element?.GetElementValueWithoutNamespace("Account");
            string password = element?.GetElementValueWithoutNamespace("Password");
            string streamSettingName = element?.GetElementValueWithoutNamespace("StreamSettingName");
            string outputSettingName = element?.GetElementValueWithoutNamespace("OutputSettingName");

            if (ipAddress != null)
            {
                deviceItem = new DeviceItem()
                {
                    CameraID = cameraID,
                    IPAddress = ipAddress,
                    AudioDelayTime = audioDelayTime,
                    Account = account,
                    Password = password,
                };

                deviceItem._StreamSetting = StreamSettings?.FirstOrDefault(q => q.Name == streamSettingName);
                deviceItem._OutputSetting = OutputSettings?.FirstOrDefault(q => q.Name == outputSettingName);
            }

            return deviceItem;
        }

        /// <summary>
        /// Saved settings, merged with live devices by IP address through LoadDeviceSetting and
        /// SaveDeviceSetting.
        /// </summary>
        private List<DeviceItem> SavedDeviceItems = new List<DeviceItem>();

        #endregion

        public ICommand ApplyConfigCommand => new RelayCommand(input => { ApplyConfig(); });

        /// <summary>
        /// Driver setup must succeed first. Each checked device is then applied in order, and the
        /// method stops at the first one that fails. Since CheckDevice leaves at most one device
        /// checked, this normally applies one device.
        /// </summary>
        private void ApplyConfig()
        {
            if (!InitDriverSetting())
            {
                return;
            }

            foreach (var device in Devices?.Where(q => q.IsChecked))
            {
                Console.WriteLine("device: (ip:" + device.IPAddress + ")");
                if (!ApplyOneDevice(device))
                {
                    return;
                }
            }

            if (!is_audio_sample_rate_changed)
            {
                MessageBox.Show("Please restart the video conferencing software, such as Teams, Zoom, Meet, etc.", "Apply Successfully", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        public Status Status { get; set; }

        public string DisplayStatus
        {
            get
            {
                return $"{Status}";
            }
        }

        public ICommand ShowInformationCommand => new RelayCommand(input => { ShowInformation(); });

        private void ShowInformation()
        {
            try
            {
                var dialogInformation = new InformationDialog();
                dialogInformation.DataContext = this;
                dialogInformation.Owner = Application.Current.MainWindow;
                dialogInformation.ShowDialog();
            }
            catch (Exception ex)
            {
                LogUtility.Error($"[MainWindowViewModel] ShowInformation Exception", ex);
            }
        }

        public ICommand ShowWindowCommand => new RelayCommand(input => { ShowWindow(); });

        /// <summary>
        /// Reverses HideWindow: restores the window, brings it to the front and shows it in the
        /// taskbar again.
        /// </summary>
        private void ShowWindow()
        {
            var window = Application.Current.MainWindow;
            if (window != null)
            {
                window.Unminimize();
                window.Activate();
                window.ShowInTaskbar = true;
            }
        }

        public ICommand ExitCommand => new RelayCommand(input => { Exit(); });

        private void Exit()
        {
            // Environment.Exit ends the process even though the worker threads started here are
            // foreground threads.
            Environment.Exit(0);
        }

        internal void HideWindow()
        {
            var window = Application.Current.MainWindow;
            if (window != null)
            {
                window.WindowState = WindowState.Minimized;
                window.ShowInTaskbar = false;
            }
        }

        /// <summary>
        /// Runs on ffmpegThread and blocks inside hw_decode until decoding ends. The logged address
        /// keeps only the text after the last '@', so "a:b@host:8557/h264" is logged as
        /// "host:8557/h264". With no '@', LastIndexOf gives -1 and the whole string is logged.
        /// </summary>
        public static unsafe void DoFFMpeg() {
            StringBuilder camera_path_string_builder = new StringBuilder("rtsp://" + camera_path);
            Console.WriteLine($"DoFFMpeg: camera_path: 'rtsp://{camera_path.Substring(camera_path.LastIndexOf('@') + 1)}', ffmpegFormat: '{ffmpegFormat}'");

            // Pins the two static flags so the pointers passed to native code stay valid for the
            // whole blocking call. They are unpinned when the block ends.
            fixed (bool* p = &running, q = &is_audio_sample_rate_changed) {
                Console.WriteLine("hw_decode start. ffmpegFormat: " + ffmpegFormat);
                hw_decode(new StringBuilder("d3d11va"), camera_path_string_builder, new StringBuilder(ffmpegFormat), p, q, audioDelayTime, DriverInterface.SetData, DriverInterface.SetDataAudio);

                // show RestartDialog only when audio sample rate is changed
                if (is_audio_sample_rate_changed) {
                    Console.WriteLine("DoFFMpeg stopped due to audio sample rate is changed!");
                    // This runs on a worker thread, so the dialog is queued on the UI dispatcher
                    // instead of being shown here.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        ShowRestartDialog();
                    }));
                }
            }
        }
        /// <summary>
        /// On confirmation, runs shutdown.exe with "/r /t 0", which restarts Windows at once.
        /// </summary>
        private static void ShowRestartDialog()
        {
            var restartDialog = new RestartDialog();
            restartDialog.Owner = Application.Current.MainWindow;
            var result = restartDialog.ShowDialog();
            if (result == true)
            {
                var startResult = SystemUtility.Start("shutdown.exe", "/r /t 0", false, true, false, false, true);
                LogUtility.Debug($"Start Process Finish[{startResult.isSuccess}]: {startResult.pid}");
            }
        }

        /// <summary>
        /// Builds the stream address and stops any threads from an earlier apply. It then restarts
        /// the driver devices and starts new worker threads. It returns false only when the earlier
        /// threads do not stop within about 15 seconds.
        /// </summary>
        private bool ApplyOneDevice(DeviceItem device) {
            String server_rtsp_product_port_string = "";

            string ipAddr = device.IPAddress;
            string account = device.Account;
            string password = device.Password;
            // An empty account gives no prefix; otherwise account "u" and password "p" give
            // "u:p@".
            string preUrl = account.Length == 0 ? "" : $"{account}:{password}" + "@";
                        
            if (!device.IsLCMedia) {
                if (device.StreamSetting.Name == "H264") {
                    server_rtsp_product_port_string =  ":8557/h264";
                }
                else if (device.StreamSetting.Name == "HEVC") {
                    server_rtsp_product_port_string =  ":8554/hevc";
                }
            }
            else {
                server_rtsp_product_port_string = ":554/pgm";
            }

            camera_path = preUrl + ipAddr + server_rtsp_product_port_string;
            // A device with no delay set gets 0.
            audioDelayTime = device.AudioDelayTime.HasValue ? device.AudioDelayTime.Value : 0;

            ffmpegFormat = device.OutputSetting.Name == "YUY2" ? "yuy2" : "nv12";

            Console.WriteLine("ApplyOneDevice: camera_path: '" + ipAddr + server_rtsp_product_port_string + "', ffmpegFormat: '" + ffmpegFormat + "'");

            SetupIpCamera(new StringBuilder(device.ModelName), new StringBuilder(ipAddr));
            
            // Clearing both flags asks all four threads to finish. The loop checks them up to 50
            // times, 300 ms apart, which is 15 seconds in total.
            if(thread_running) {
                thread_running = false;
                running = false;      // let ffmpeg thread close
                
                // wait previous thread stopped for 15 sec
                for(int i = 0; i < 50; i += 1) {
                    if(ThreadState.Stopped == serverThread.ThreadState && 
                        ThreadState.Stopped == viscaThread.ThreadState && 
                        ThreadState.Stopped == commandThread.ThreadState &&
                        ThreadState.Stopped == ffmpegThread.ThreadState) {                  // thread closed.
                            break;
                        }
                    Thread.Sleep(300);      // wait 300ms.
                }

                // threads not closed in time, failed 
                if(ThreadState.Stopped != serverThread.ThreadState || 
                   ThreadState.Stopped != viscaThread.ThreadState || 
                   ThreadState.Stopped != commandThread.ThreadState ||
                   ThreadState.Stopped != ffmpegThread.ThreadState) {
                
                        MessageBox.Show("Failed to stop video or listen thread, please re-apply!");
                    return false;
                }
            }

            // thread_running and running are set only after the driver restart and before the
            // threads start, because each thread loop checks thread_running as soon as it begins.
            RestartDriver();

            thread_running = true;
            running = true;

            // The server thread starts the decode thread itself, so ffmpegThread is not created
            // here.
            serverThread = new Thread(ServerThreadMain);
            serverThread.Start();

            viscaThread = new Thread(ViscaThreadMain);
            viscaThread.Start();

            commandThread = new Thread(ListenToConnection);
            commandThread.Start();
            return true;
        }

        /// <summary>
        /// Keeps one decode thread alive while thread_running is true. A change in the watched
        /// file's write time stops the current decode and starts a new one. A decode that ends on
        /// its own, for example after the sample-rate flag is raised, is also replaced straight
        /// away.
        /// </summary>
        static void ServerThreadMain() {
            DateTime last_write_time = File.GetLastWriteTime(file_path);

            ThreadStart threadDelegate = new ThreadStart(DoFFMpeg);
            ffmpegThread = new Thread(threadDelegate);
            ffmpegThread.Start();

            while(thread_running) {
                // Check if file writes 
                DateTime time2 = File.GetLastWriteTime(file_path);
                if(last_write_time != time2) {       
                    last_write_time = time2;

                    // Clearing running makes hw_decode return. The new thread is started only
                    // after the old one reports Stopped, so two decodes never share the flags.
                    running = false;  // close ffmpeg thread
                                        
                    // wait for ffmpeg thread close
                    while(ThreadState.Stopped != ffmpegThread.ThreadState) {
                        Thread.Sleep(300);
                    }
                    running = true;
                    ffmpegThread = new Thread(threadDelegate);
                    ffmpegThread.Start();
                }
                else if(ThreadState.Stopped == ffmpegThread.ThreadState) {
                    // ffmpeg stopped. start new one 
                    ffmpegThread = new Thread(threadDelegate);
                    ffmpegThread.Start();
                }
            }
        }

        /// <summary>
        /// About every 500 ms (five 100 ms sleeps), starts a background thread that runs
        /// SendCommand on a HandleClient built with no client.
        /// </summary>
        static void ViscaThreadMain() {
            int count=0;
            while(thread_running) {
                Thread.Sleep(100);
                ++count;
                
                if(count == 5) {
                    Thread command_thread = new Thread(new HandleClient(null).SendCommand);
                    command_thread.IsBackground = true;
                    command_thread.Start();
                    count = 0;
                }
            }
        }

        /// <summary>
        /// Starts two hidden cmd.exe processes that run "pnputil /restart-device" on two fixed
        /// device instance IDs. It does not wait for either to finish, so decoding may start before
        /// the restarts complete.
        /// </summary>
        private static void RestartDriver() {
            using Process cmd_process = new Process();
            ProcessStartInfo start_cmd_info = new ProcessStartInfo();
            start_cmd_info.WindowStyle = ProcessWindowStyle.Hidden;
            start_cmd_info.FileName = "cmd.exe";
            start_cmd_info.Arguments = "/c pnputil /restart-device \"ROOT\\UNKNOWN\\0000\"";
            cmd_process.StartInfo = start_cmd_info;
            cmd_process.Start();

            using Process cmd_process2 = new Process();
            ProcessStartInfo start_cmd_info2 = new ProcessStartInfo();
            start_cmd_info2.WindowStyle = ProcessWindowStyle.Hidden;
            start_cmd_info2.FileName = "cmd.exe";
            start_cmd_info2.Arguments = "/c pnputil /restart-device \"ROOT\\UNKNOWN\\0001\"";
            cmd_process2.StartInfo = start_cmd_info2;
            cmd_process2.Start();
        }

        static void ListenToConnection() {
            TcpListener server = null;
            try
            {
                // Set the TcpListener on port 5000.
                String hostname = Dns.GetHostName();
                Console.WriteLine("本機名稱=" + hostname);
                IPAddress localAddr = IPAddress.Parse("127.0.0.1");
                Console.WriteLine("本機IP=" + localAddr.ToString());
                server = new TcpListener(new IPEndPoint(localAddr, 5000));

                server.Start();

                Console.WriteLine("等待客戶端連線中... \n");

                // Enter the listening loop.
                while(thread_running)
                {
                    // Perform a blocking call to accept requests.
                    // You could also user server.AcceptSocket() here.
                    if(server.Pending() == false) {     // no pending connection, wait 100ms to check again
                        Thread.Sleep(100);
                        continue;
                    }


                    TcpClient client = server.AcceptTcpClient();

                    if(client.Connected) {
                        Console.WriteLine("連線成功!");

                        Thread t = new Thread(new HandleClient(client).Communicate);

                        // Background threads do not keep the process alive once the foreground
                        // threads have ended.
                        t.IsBackground=true;
                        t.Start();
                    }
                }


            }
            catch (SocketException e)
            {
                Console.WriteLine("SocketException: {0}", e);
            }
            finally
            {
                // Closes the listening socket when the loop ends or a SocketException is caught,
                // so port 5000 can be bound again by the next apply.
                server.Stop();
            }
        }
    }
}
