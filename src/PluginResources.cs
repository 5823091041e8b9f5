/*
 * Gives the plugin static access to files embedded in its assembly, handing every call to the
 * SDK's assembly helper methods. Init must be called with the assembly before any lookup, as the
 * plugin constructor does. Each read first resolves the short name through FindFile, which throws
 * when no embedded file matches. A missing resource therefore raises an exception rather than
 * returning null.
 */
namespace Loupedeck.VisionSetPlugin
{
    using System;
    using System.IO;
    using System.Reflection;

    static class PluginResources
    {
        private static Assembly _assembly;

        public static void Init(Assembly assembly)
        {
            assembly.CheckNullArgument(nameof(assembly));
            _assembly = assembly;
        }

        public static String[] GetFilesInFolder(String folderName)
            => _assembly.GetFilesInFolder(folderName);

        public static String FindFile(String fileName)
            => _assembly.FindFileOrThrow(fileName);

        public static String[] FindFiles(String regexPattern)
            => _assembly.FindFiles(regexPattern);

        public static Stream GetStream(String resourceName)
            => _assembly.GetStream(FindFile(resourceName));

        public static String ReadTextFile(String resourceName)
            => _assembly.ReadTextFile(FindFile(resourceName));

        public static Byte[] ReadBinaryFile(String resourceName)
            => _assembly.ReadBinaryFile(FindFile(resourceName));

        public static BitmapImage ReadImage(String resourceName)
            => _assembly.ReadImage(FindFile(resourceName));

        public static void ExtractFile(String resourceName, String filePathName)
            => _assembly.ExtractFile(FindFile(resourceName), filePathName);
    }
}
