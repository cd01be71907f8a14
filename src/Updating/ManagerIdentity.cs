using System;

namespace ModConfigEnhance.Updating
{
    // The managers are protected by identity rather than by being discovered as a dependent of
    // MCE: MCE is itself a component, so any component listing MCE as a dependency would
    // otherwise inherit every manager's protection and become mutually un-repairable.
    internal static class ManagerIdentity
    {
        internal const string Guid = "com.ixlavik.modconfigenhance";
        internal const string Name = "ModConfig Enhance";
        internal const string ConfigDirectory = "ModConfigEnhance";
        internal const string PackFolder = "IGMMPack";
        /// <summary>
        /// The legacy name is still recognized everywhere the current one is.
        /// </summary>
        internal const string LegacyPackFolder = "MCEPack";

        internal static bool IsManagerGuid(string guid)
        {
            return Same(guid, Guid);
        }

        internal static bool IsPackFolder(string name)
        {
            return Same(name, PackFolder) || Same(name, LegacyPackFolder);
        }

        // A pack folder, current or legacy, as a whole path segment anywhere inside the path.
        internal static bool ContainsPackFolder(string path)
        {
            // Wrapping the path in slashes makes the match whole-segment. A bare "IGMMPack" path
            // matches; "MyIGMMPack/x" does not.
            string probe = "/" + path.Replace('\\', '/').Trim('/') + "/";
            return probe.IndexOf("/" + PackFolder + "/", StringComparison.OrdinalIgnoreCase) >= 0
                || probe.IndexOf("/" + LegacyPackFolder + "/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Names that start with a pack folder's name followed by an underscore.
        internal static bool IsPackFolderPrefixed(string name)
        {
            // The underscore is required, so the bare pack folder name itself does not match.
            return name != null
                && (name.StartsWith(PackFolder + "_", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith(LegacyPackFolder + "_", StringComparison.OrdinalIgnoreCase));
        }

        private static bool Same(string a, string b)
        {
            // Null never matches, not even null against null.
            return a != null && a.Equals(b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
