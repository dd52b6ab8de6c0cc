// Stand-in for AlphaFS (Alphaleonis.Win32.Filesystem): the long-path file calls the generator
// makes, done with System.IO, since the real library calls Win32 and fails on Linux.
using System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    public static class Path
    {
        public static string Combine(params string[] paths)
        {
            return System.IO.Path.Combine(paths);
        }
    }

    public static class Directory
    {
        public static bool Exists(string path)
        {
            return System.IO.Directory.Exists(path);
        }

        public static void CreateDirectory(string path)
        {
            System.IO.Directory.CreateDirectory(path);
        }

        public static void Delete(string path, bool recursive)
        {
            System.IO.Directory.Delete(path, recursive);
        }

        /// <summary>Copies the whole tree below source into destination.</summary>
        public static void Copy(string source, string destination, bool overwrite)
        {
            var from = new DirectoryInfo(source);
            if (!from.Exists)
                throw new DirectoryNotFoundException("Could not find a part of the path '" + source + "'.");
            System.IO.Directory.CreateDirectory(destination);
            foreach (FileInfo file in from.GetFiles())
                file.CopyTo(System.IO.Path.Combine(destination, file.Name), overwrite);
            foreach (DirectoryInfo dir in from.GetDirectories())
                Copy(dir.FullName, System.IO.Path.Combine(destination, dir.Name), overwrite);
        }
    }

    public static class File
    {
        public static byte[] ReadAllBytes(string path)
        {
            return System.IO.File.ReadAllBytes(path);
        }

        public static void WriteAllBytes(string path, byte[] bytes)
        {
            System.IO.File.WriteAllBytes(path, bytes);
        }
    }
}
