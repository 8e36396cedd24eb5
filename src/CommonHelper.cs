/*
 * Static helpers for the file system and the OS: extracting a zip into a folder with any failure
 * logged and turned into false, deleting a path whether it is a file or a folder, and naming the
 * running Windows version.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Tools
{
    public class CommonHelper
    {
        /// <summary>
        /// 解压到目录，失败时返回false
        /// </summary>
        public static bool unzipAsDir(string zip, string dir)
        {
            try
            {
                // ExtractToDirectory throws when a file it would write already exists in dir, so
                // extracting over an earlier extraction returns false.
                ZipFile.ExtractToDirectory(zip, dir);
                return true;
            }
            catch (Exception e)
            {
                Logger.Logger.GetLogger(typeof(CommonHelper)).Error("解压出错 " + zip, e);
                return false;
            }
        }

        /// <summary>
        /// 删除存在的文件或目录
        /// </summary>
        public static void DeleteWhaterverOnExist(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            else if (Directory.Exists(path))
            {
                // The recursive delete removes the folder with all its contents; a path that is
                // neither a file nor a folder is left alone without error.
                Directory.Delete(path, true);
            }
        }
    }

    public class CheckWinVersion
    {
        /// <summary>
        /// 当前Windows版本的简称（驱动包按系统分的子目录名含有它）；其他系统返回其平台名
        /// </summary>
        public static string getOSInfo()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform != PlatformID.Win32NT)
            {
                return os.Platform.ToString();
            }
            Version v = os.Version;
            // Checked from the highest version down: 6.3 gives "Win8.1", 6.1 gives "Win7", any
            // other 6.x such as 6.0 gives "Vista", and anything below major 6 gives "XP".
            if (v.Major >= 10) return "Win10";
            if (v.Major == 6 && v.Minor == 3) return "Win8.1";
            if (v.Major == 6 && v.Minor == 2) return "Win8";
            if (v.Major == 6 && v.Minor == 1) return "Win7";
            if (v.Major == 6) return "Vista";
            return "XP";
        }
    }
}
