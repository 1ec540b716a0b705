/*
 * Gives the process one fresh folder for temporary files. The static constructor runs once, before
 * Path is first read, and creates a folder named by a new GUID under the local application data
 * folder. Clear removes that folder with its contents, and the two delete helpers ignore any
 * failure.
 */
using System;
using System.IO;

namespace xScan {
    public static class TemporaryImageFileDirectory {
        static TemporaryImageFileDirectory() {
            string uniqueId = Guid.NewGuid().ToString();
            string filename = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                , @"zalroDor\xScan\"
                , uniqueId);

            if (!Directory.Exists(filename)) {
                Directory.CreateDirectory(filename);
            }

            Path = filename;
        }

        public static string Path { get; private set; }

        public static void Clear() {
            try {
                // Deletes recursively. Path then names a folder that is not created again in this
                // process.
                Directory.Delete(Path, true);
            }
            catch (Exception ex) { }
        }

        public static bool Exists(string filemae) {
            return File.Exists(filemae);
        }

        public static void Delete(string filename) {
            if (File.Exists(filename)) {
                try {
                    File.Delete(filename);
                }
                catch (Exception ex) { }
            }
        }

        public static string RemoveExtension(string filename) {
            // Drops the folder as well: C:\a\b.png gives b.
            return System.IO.Path.GetFileNameWithoutExtension(filename);
        }
    }
}
