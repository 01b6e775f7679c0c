/*
 * Constant name, identifier and version passed to BepInPlugin, Harmony and the log source.
 */
namespace GetItOffMe {

    public class PluginInfo {

        public const string PLUGIN_GUID = "GetItOffMe";
        public const string PLUGIN_NAME = "GetItOffMe";
        public const string PLUGIN_VERSION = "1.0.0";

    }

}
