/*
 * Extracts every entry of a zip archive under a folder, creating parent folders and overwriting
 * existing files. On Unix it then applies each entry's stored permission bits through libc chmod.
 * Any failure is rethrown as ApplicationException with the original as inner exception.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace updater.misc
{
    class UnZipper
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, int mode);

        //將zip檔的所有項目解壓到資料夾中，讀取或解壓失敗時丟出ApplicationException
        public static void UnZipTo(string zipPath, string folder)
        {
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string target = Path.Combine(folder, entry.FullName);
                        // A directory entry such as "sub/" has an empty Name, so only its folder
                        // is made.
                        if (entry.Name == String.Empty)
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);

                        //Unix上保留項目的權限(例如執行權限)
                        int mode = (entry.ExternalAttributes >> 16) & 0xFFF;
                        // Unix zip tools keep st_mode in the high 16 bits, and 0xFFF drops the
                        // file type, so 0100755 gives 0x1ED, which is 0755. Zero means no mode was
                        // stored, and the file keeps its default. The chmod result is ignored.
                        if (mode != 0 && Environment.OSVersion.Platform == PlatformID.Unix)
                        {
                            chmod(Path.GetFullPath(target), mode);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException(e.Message, e);
            }
        }
    }
}
