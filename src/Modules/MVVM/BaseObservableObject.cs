/*
 * Base class that raises PropertyChanged for one named property, and can then raise a second event
 * for all properties.
 */
using System.ComponentModel;

namespace VirtualCamera.Modules.MVVM
{
    /// <summary>
    /// 可通知屬性變更的物件
    /// </summary>
    class BaseObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 通知屬性變更; isRaiseAll 時一併通知所有屬性 (例如 StreamSettingName)
        /// </summary>
        public void RaisePropertyChanged(string propertyName, bool isRaiseAll = false)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            if (isRaiseAll)
            {
                // An empty property name means that all properties have changed, so WPF bindings
                // re-read every property, including values derived from other properties.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
            }
        }
    }
}
