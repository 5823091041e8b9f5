/*
 * Holds one host log file for the whole plugin and passes every level, with or without an
 * exception, on to it. Init must run first, as the plugin constructor does. Until then, every call
 * is dropped by the null-conditional.
 */
namespace Loupedeck.VisionSetPlugin
{
    using System;

    static class PluginLog
    {
        private static PluginLogFile _pluginLogFile;

        public static void Init(PluginLogFile pluginLogFile)
        {
            // A null log file is rejected here and never stored.
            pluginLogFile.CheckNullArgument(nameof(pluginLogFile));
            _pluginLogFile = pluginLogFile;
        }

        public static void Verbose(String text) => _pluginLogFile?.Verbose(text);
        public static void Verbose(Exception ex, String text) => _pluginLogFile?.Verbose(ex, text);
        public static void Info(String text) => _pluginLogFile?.Info(text);
        public static void Info(Exception ex, String text) => _pluginLogFile?.Info(ex, text);
        public static void Warning(String text) => _pluginLogFile?.Warning(text);
        public static void Warning(Exception ex, String text) => _pluginLogFile?.Warning(ex, text);
        public static void Error(String text) => _pluginLogFile?.Error(text);
        public static void Error(Exception ex, String text) => _pluginLogFile?.Error(ex, text);
    }
}
