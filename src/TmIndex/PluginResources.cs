/*
 * Holds the plug-in's display name, tooltip and description as fixed English strings returned by
 * static properties.
 */
namespace TmIndexTranslationProvider
{
    /// <summary>
    /// The TmIndex plug-in's display strings.
    /// </summary>
    internal class PluginResources
    {
        internal static string Plugin_NiceName { get { return "Lucene TM index"; } }
        internal static string Plugin_Tooltip { get { return "Searches a translation memory kept in a Lucene index"; } }
        internal static string Plugin_Description { get { return "Searches in Lucene index."; } }
    }
}
