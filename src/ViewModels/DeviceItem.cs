/*
 * Holds one device's identity, connection details, credentials and chosen stream and output
 * settings for binding. Assigning either setting through its property raises change notification
 * and immediately persists the device through the main window view model.
 */
using System.Collections.Generic;
using System.Net;
using VirtualCamera.Modules.MVVM;

namespace VirtualCamera.ViewModels
{
    /// <summary>
    /// Device item
    /// </summary>
    class DeviceItem : BaseObservableObject
    {
        public bool IsChecked { get; set; }

        public bool IsLCMedia { get; set; }

        public string ModelName { get; set; }

        public string CameraID { get; set; }

        internal StreamSettingItem _StreamSetting;

        internal OutputSettingItem _OutputSetting;

        public string IPAddress { get; set; }

        public IEnumerable<StreamSettingItem> StreamSettingItems { get; set; } = new BaseObservableCollection<StreamSettingItem>();

        public StreamSettingItem StreamSetting
        {
            get => _StreamSetting;
            set
            {
                _StreamSetting = value;
                RaisePropertyChanged(nameof(StreamSetting), true);
                // Saves on every assignment, including when the same value is assigned again.
                MainWindowViewModel.Instance.SaveDeviceSetting(this);
            }
        }

        public OutputSettingItem OutputSetting
        {
            get => _OutputSetting;
            set
            {
                _OutputSetting = value;
                RaisePropertyChanged(nameof(OutputSetting), true);
                MainWindowViewModel.Instance.SaveDeviceSetting(this);
            }
        }

        public string StreamSettingName => StreamSetting?.Name;

        public string OutputSettingName => OutputSetting?.Name;

        public int? AudioDelayTime { get; set; }

        public string Account { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// IP 值加總
        /// </summary>
        public ulong IPAddressSort
        {
            get
            {
                double sum = 0;
                if (System.Net.IPAddress.TryParse(IPAddress, out var ipAddr))
                {
                    var ipBytes = ipAddr.GetAddressBytes();
                    for (int i = ipBytes.Length - 1, s = 0; i >= 0; i--, s++)
                        sum += ipBytes[i] * System.Math.Pow(256, s);
                }

                // 傳回總和
                return (ulong)sum;
            }
        }

        /// <summary>
        /// Copies the address, both settings, the audio delay and the credentials from another
        /// item. The settings are written to the backing fields, so no change notification is
        /// raised and nothing is saved. A null source leaves this item unchanged.
        /// </summary>
        internal void CopyFrom(DeviceItem deviceItem)
        {
            if (deviceItem == null) return;

            IPAddress = deviceItem.IPAddress;
            this._StreamSetting = deviceItem.StreamSetting;
            this._OutputSetting = deviceItem.OutputSetting;
            AudioDelayTime = deviceItem.AudioDelayTime;
            Account = deviceItem.Account;
            Password = deviceItem.Password;
        }
    }
}
