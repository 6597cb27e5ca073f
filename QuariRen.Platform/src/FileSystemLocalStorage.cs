using System;
using System.IO;

namespace QuariRen.Platform
{
    /// <summary>
    /// The local profile file in one folder (Application.persistentDataPath in the game). Errors
    /// come back as false, never as exceptions.
    /// </summary>
    public sealed class FileSystemLocalStorage
    {
        public const string FileName = "local-profile.json";
        readonly string path;

        public FileSystemLocalStorage(string directory) { path = Path.Combine(directory, FileName); }

        /// <summary>
        /// A missing file reads as true with null bytes; false means the file is there but could
        /// not be read.
        /// </summary>
        public bool TryRead(out byte[] bytes)
        {
            bytes = null;
            try { if (File.Exists(path)) bytes = File.ReadAllBytes(path); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Writes a temp file beside the profile, flushes it to disk and renames it over the
        /// profile, so a crash leaves either the old file or the new one whole.
        /// </summary>
        public bool TryWrite(byte[] bytes)
        {
            string temp = path + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                File.Move(temp, path, true);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Renames the damaged profile to a new name beside it (never over an earlier one), so its
        /// bytes are kept and the next write starts a fresh file.
        /// </summary>
        public bool TrySetAside()
        {
            try { File.Move(path, path + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".corrupt", false); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
