/*
 * Named output setting that a device item can select and display.
 */
using VirtualCamera.Modules.MVVM;

namespace VirtualCamera.ViewModels
{
    /// <summary>
    /// 輸出設定
    /// </summary>
    class OutputSettingItem : BaseObservableObject
    {
        public string Name { get; set; }
    }
}
