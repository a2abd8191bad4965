/*
 * Process helpers: a named mutex tells whether another copy is already running, and a wrapper
 * around Process.Start reports failure as a tuple instead of an exception.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace VirtualCamera.Helpers.Utilities
{
    static class SystemUtility
    {
        /// <summary>
        /// Kept in a static field so the mutex object stays reachable while the program runs.
        /// </summary>
        private static Mutex _InstanceMutex;

        /// <summary>
        /// 是否已有另一個執行中的程式
        /// </summary>
        public static bool HavePreviousInstanceExecuted()
        {
            // With initiallyOwned true the calling thread owns the mutex if it creates it;
            // createdNew is false when a mutex of this name already exists. Each call replaces the
            // field with a new handle.
            _InstanceMutex = new Mutex(true, "VirtualCamera", out bool createdNew);
            return !createdNew;
        }

        /// <summary>
        /// 啟動程式, 傳回是否成功與 process id
        /// </summary>
        public static (bool isSuccess, int pid) Start(string fileName, string arguments, bool useShellExecute, bool createNoWindow, bool redirectStandardOutput, bool redirectStandardError, bool isHidden)
        {
            try
            {
                var startInfo = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = useShellExecute,
                    CreateNoWindow = createNoWindow,
                    RedirectStandardOutput = redirectStandardOutput,
                    RedirectStandardError = redirectStandardError,
                    WindowStyle = isHidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
                };

                var process = Process.Start(startInfo);
                // Process.Start may return null when no new process is started, for example when
                // shell execution reuses an existing one, so that case gives (false, 0).
                return (process != null, process?.Id ?? 0);
            }
            catch (Exception ex)
            {
                // Any start failure, such as a missing file, is logged and turned into (false, 0),
                // so callers get a result rather than the exception.
                LogUtility.Error($"[SystemUtility] Start({fileName}) Exception", ex);
                return (false, 0);
            }
        }
    }
}
