/*
 * Sequential ANSI layout of one camera from a ViscaLib search: inline 64-character address and
 * name buffers, then an LC media flag.
 */
using System.Runtime.InteropServices;

namespace VirtualCamera.Models
{
    /// <summary>
    /// ViscaLib 搜尋到的攝影機
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    struct SearchCamItem
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ip_addr;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string name;

        /// <summary>
        /// A bool field is marshalled as a four-byte BOOL by default.
        /// </summary>
        public bool is_LC_media;
    }
}
