/*
 * A stand-in for the host's plugin API: colours, images and the helpers on objects and
 * assemblies. No renderer is rebuilt: an image keeps its fill colour and its text with the text's
 * colour, which is what the host shows. The assembly helpers read the embedded resources for real.
 */
namespace Loupedeck
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;

    public readonly record struct BitmapColor(Int32 R, Int32 G, Int32 B)
    {
        public static readonly BitmapColor White = new BitmapColor(0xFF, 0xFF, 0xFF);

        public override String ToString() => $"#{this.R:X2}{this.G:X2}{this.B:X2}";
    }

    public sealed class BitmapImage
    {
        public BitmapColor Fill { get; internal set; }
        public String Text { get; internal set; }
        public BitmapColor TextColor { get; internal set; }
        /// <summary>The encoded image, for one read from a file.</summary>
        public Byte[] Data { get; internal set; }
    }

    public sealed class BitmapBuilder : IDisposable
    {
        private readonly BitmapImage _image = new BitmapImage();

        public BitmapBuilder(PluginImageSize imageSize) { }

        public void Clear(BitmapColor color) => this._image.Fill = color;

        public void DrawText(String text, BitmapColor color)
        {
            this._image.Text = text;
            this._image.TextColor = color;
        }

        public BitmapImage ToImage() => this._image;

        public void Dispose() { }
    }

    public static class PluginHelpers
    {
        public static void CheckNullArgument(this Object argument, String argumentName)
        {
            if (argument == null) throw new ArgumentNullException(argumentName);
        }

        /// <summary>The embedded resources whose name has the folder as one of its dotted parts.</summary>
        public static String[] GetFilesInFolder(this Assembly assembly, String folderName)
            => assembly.GetManifestResourceNames().Where(n => n.Contains("." + folderName + ".")).ToArray();

        public static String FindFileOrThrow(this Assembly assembly, String fileName)
            => assembly.GetManifestResourceNames().FirstOrDefault(n => n == fileName || n.EndsWith("." + fileName))
               ?? throw new FileNotFoundException("No embedded resource " + fileName, fileName);

        public static String[] FindFiles(this Assembly assembly, String regexPattern)
            => assembly.GetManifestResourceNames().Where(n => Regex.IsMatch(n, regexPattern)).ToArray();

        public static Stream GetStream(this Assembly assembly, String resourceName)
            => assembly.GetManifestResourceStream(resourceName);

        public static String ReadTextFile(this Assembly assembly, String resourceName)
        {
            using var reader = new StreamReader(assembly.GetStream(resourceName));
            return reader.ReadToEnd();
        }

        public static Byte[] ReadBinaryFile(this Assembly assembly, String resourceName)
        {
            using var stream = assembly.GetStream(resourceName);
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }

        public static BitmapImage ReadImage(this Assembly assembly, String resourceName)
            => new BitmapImage { Data = assembly.ReadBinaryFile(resourceName) };

        public static void ExtractFile(this Assembly assembly, String resourceName, String filePathName)
        {
            using var stream = assembly.GetStream(resourceName);
            using var file = File.Create(filePathName);
            stream.CopyTo(file);
        }
    }
}
