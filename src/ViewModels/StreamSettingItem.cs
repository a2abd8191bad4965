/*
 * Named stream setting that a device item can select and display.
 */
using VirtualCamera.Modules.MVVM;

namespace VirtualCamera.ViewModels
{
    /// <summary>
    /// 直播設定
    /// </summary>
    class StreamSettingItem : BaseObservableObject
    {
        public string Name { get; set; }
    }
}
