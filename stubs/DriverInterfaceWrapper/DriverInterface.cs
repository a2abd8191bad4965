// Stand-in for the virtual camera driver's managed wrapper (DriverInterfaceWrapper.dll), a device driver that
// can't be had here. It holds only what Virtual Camera calls; frames and audio handed to it go nowhere.
// On Windows the real DriverInterfaceWrapper.dll takes its place beside VirtualCamera.exe.
using System;

namespace DriverInterfaceWrapper
{
    public static class DriverInterface
    {
        private static bool _IsInit;

        private static string _Device;

        public static bool Init()
        {
            _IsInit = true;
            return true;
        }

        public static void Free()
        {
            _IsInit = false;
            _Device = null;
        }

        public static bool SelectDevice(string device)
        {
            _Device = _IsInit ? device : null;
            return _IsInit;
        }

        public static bool InitDeviceAudio()
        {
            return _Device != null;
        }

        public static bool SetData(IntPtr data, float bytePerPixel, int width, int height)
        {
            return _Device != null && data != IntPtr.Zero;
        }

        public static bool SetDataAudio(IntPtr data, int size)
        {
            return _Device != null && data != IntPtr.Zero;
        }
    }
}
