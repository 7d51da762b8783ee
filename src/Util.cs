/*
 * Streams a file through MD5 rather than reading it whole, and closes the file even when hashing
 * throws.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace LuaFramework
{
    public class Util
    {
        /// <summary>文件的 md5, 小写十六进制, 与 path|md5 清单一致</summary>
        public static string md5file(string file)
        {
            using (FileStream fs = File.OpenRead(file))
            {
                return Convert.ToHexStringLower(MD5.HashData(fs));
            }
        }
    }
}
