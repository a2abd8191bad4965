/*
 * Restores a minimized window to normal size; a normal or maximized window is left unchanged, so
 * callers need not check the state first.
 */
using System.Windows;

namespace VirtualCamera.Helpers.Extensions
{
    static class WindowExtensions
    {
        /// <summary>
        /// 視窗最小化時還原
        /// </summary>
        public static void Unminimize(this Window window)
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
        }
    }
}
