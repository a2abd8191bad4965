/*
 * Runs an action on each item of a sequence and can optionally keep going after one item fails.
 */
using System;
using System.Collections.Generic;
using VirtualCamera.Helpers.Utilities;

namespace VirtualCamera.Helpers.Extensions
{
    static class EnumerableExtensions
    {
        /// <summary>
        /// 對每個項目執行 action; isIgnoreException 時記錄項目的例外並繼續下一個
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action, bool isIgnoreException)
        {
            // Only the action is inside the try, so an exception thrown by the enumeration itself
            // always escapes; with isIgnoreException false the filter does not match, and the
            // first failure stops the loop.
            foreach (var item in items)
            {
                try
                {
                    action(item);
                }
                catch (Exception ex) when (isIgnoreException)
                {
                    LogUtility.Error($"[EnumerableExtensions] ForEach Exception", ex);
                }
            }
        }
    }
}
