/*
 * Exposes product metadata that is computed on each read: a fixed name and title, an icon pack
 * URI, and the version and assembly name taken from the executing assembly.
 */
using System.Reflection;
using VirtualCamera.Helpers.Extensions;
using VirtualCamera.Helpers.Utilities;

namespace VirtualCamera
{
    class Globals
    {
        internal static string ProductName => "Virtual Camera";
        /// <summary>
        /// The title is the name with a fixed version suffix appended.
        /// </summary>
        internal static string ProductTitle => ProductName + " 2.0";
        internal static string ProductIcon => "/Assets/Logos/icon.png".ToPackUri(AssemblyName);
        internal static string ProductVersion => Assembly.GetExecutingAssembly().GetProductVersion();
        internal static string AssemblyName => Assembly.GetExecutingAssembly().GetAssemblyName();
    }
}
