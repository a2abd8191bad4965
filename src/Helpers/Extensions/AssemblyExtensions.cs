/*
 * Reads an assembly's informational version and simple name by reflection; each returns null for a
 * null assembly, and the version also does when the attribute is missing.
 */
using System.Reflection;

namespace VirtualCamera.Helpers.Extensions
{
    static class AssemblyExtensions
    {
        public static string GetProductVersion(this Assembly assembly)
        {
            return assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        }

        public static string GetAssemblyName(this Assembly assembly)
        {
            return assembly?.GetName().Name;
        }
    }
}
