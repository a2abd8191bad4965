/*
 * Writes timestamped error and debug lines to standard output.
 */
using System;

namespace VirtualCamera.Helpers.Utilities
{
    static class LogUtility
    {
        /// <summary>
        /// 記錄錯誤; isDetail 時一併記錄完整例外 (含 stack trace)
        /// </summary>
        public static void Error(string message, Exception exception, bool isDetail = false)
        {
            // Without isDetail only the exception message is written; a null exception leaves the
            // text after the colon empty.
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [Error] {message}: {(isDetail ? exception?.ToString() : exception?.Message)}");
        }

        public static void Debug(string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [Debug] {message}");
        }
    }
}
