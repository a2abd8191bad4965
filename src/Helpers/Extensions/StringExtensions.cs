/*
 * String conversions for WPF resource URIs and lenient integer parsing.
 */
namespace VirtualCamera.Helpers.Extensions
{
    static class StringExtensions
    {
        /// <summary>
        /// 組件內資源路徑轉為 pack URI
        /// </summary>
        public static string ToPackUri(this string path, string assemblyName)
        {
            // Leading slashes are trimmed, so "/Images/a.png" and "Images/a.png" give the same URI
            // ending in ";component/Images/a.png"; a null path leaves nothing after "component/".
            return $"pack://application:,,,/{assemblyName};component/{path?.TrimStart('/')}";
        }

        /// <summary>
        /// 轉為整數, 無法轉換時傳回 null
        /// </summary>
        public static int? ToInt32OrDefault(this string value)
        {
            return int.TryParse(value, out var result) ? result : (int?)null;
        }
    }
}
