/*
 * Sequential ANSI struct that receives a ViscaLib command's text reply in an inline 256-character
 * buffer.
 */
using System.Runtime.InteropServices;

namespace VirtualCamera.Models
{
    /// <summary>
    /// ViscaLib 指令結果
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    struct CommandResult
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string result;
    }
}
