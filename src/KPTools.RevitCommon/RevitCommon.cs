using Autodesk.Revit.DB;
using System.Reflection;

namespace KPTools.RevitCommon
{
    /// <summary>
    /// Window titles that name the add-in's version, so a report or screenshot shows which build ran.
    /// </summary>
    public static class PluginVersionInfo
    {
        /// <summary>
        /// Returns the title followed by the assembly's version, as "Title 1.2.3". Without an assembly
        /// or version the title is returned unchanged.
        /// </summary>
        public static string FormatWindowTitle(string title, Assembly pluginAssembly)
        {
            var version = pluginAssembly?.GetName().Version;
            return version == null ? title : title + " " + version.ToString(3);
        }
    }

    public static class ElementIdExtensions
    {
        /// <summary>
        /// The id's value as a long, the key under which sheets, views, categories and parameters are matched.
        /// </summary>
        public static long ValueToLong(this ElementId id)
        {
            return id.Value;
        }
    }
}
