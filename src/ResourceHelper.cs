/*
 * Locates the resource folder and checks a downloaded file against an expected MD5 hash.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ResourceHelperUtil
{
    public class ResourceHelper
    {
        /// <summary>
        /// 资源下载目录
        /// </summary>
        public static string getResourcePath()
        {
            // The current working directory, so downloads go wherever the program was started
            // from.
            return Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// 本地资源存在并且MD5一致
        /// </summary>
        public static bool validateLocalResource(string baseDir, string relativePath, string md5)
        {
            string path = Path.Combine(baseDir, relativePath);
            if (!File.Exists(path))
            {
                return false;
            }
            using (MD5 algorithm = MD5.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                // BitConverter gives dash-separated hex, for example "0A-1B", which becomes "0A1B"
                // here; the comparison ignores case, so an expected hash in lowercase also
                // matches.
                string hex = BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "");
                return string.Equals(hex, md5, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
