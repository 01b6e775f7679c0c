/*
 * Wraps a BepInEx log source named after the plugin and drops info and error messages while
 * logging is off; the source and the switch are static, so all PluginLogger instances share them.
 */
using BepInEx.Logging;

namespace GetItOffMe {
    public class PluginLogger {
        private static readonly ManualLogSource mls = BepInEx.Logging.Logger.CreateLogSource(PluginInfo.PLUGIN_NAME);

        private static bool ShouldLog = true;

        public void EnableLogging(bool enabled) => ShouldLog = enabled;

        public void LogInfo(object data) {
            if (!ShouldLog) return;
            mls.LogInfo(data);
        }    
        public void LogError(object data) {
            if (!ShouldLog) return;
            mls.LogError(data);
        }
    }
}
