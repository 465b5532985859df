/*
 * Holds one scenario entry: the server-side file path, the path the client uses, a size field and
 * an MD5 hash that is computed from the file's bytes when asked for.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ModuleUpdate.Core;

namespace ModuleUpdate.Profile
{
    public class SFile
    {
        public string Filename;
        public string ClientPath;
        private string _hash;
        public int Lenght;

        public SFile()
        {
            Filename = null;
        }

        public SFile(string filename)
        {
            Filename = filename;
        }

        public void SetFilename(string filename)
        {
            Filename = filename;
        }

        public void SetHash(string hash)
        {
            _hash = hash;
        }

        public string GetHash()
        {
            return _hash;
        }

        /// <summary>
        /// Recomputes the hash from the file at Filename; the result is empty when the file is
        /// missing or cannot be read.
        /// </summary>
        public void GenerateHash()
        {
            _hash = GetMd5Hash(Filename);
        }

        /// <summary>
        /// Streams the file through MD5 in 64 KiB blocks and finishes with an empty final block,
        /// giving a 32-character lowercase hex string. A missing file gives an empty string, and so
        /// does a read error, which also logs a warning.
        /// </summary>
        protected string GetMd5Hash(string filename)
        {
            if (!File.Exists(filename)) return "";
            Stream inputStream = null;
            try
            {
                var arrTmp = new byte[0];
                            MD5 md5 = MD5.Create();
                var buffer = new byte[65536];
                inputStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                int count;
                while ((count = inputStream.Read(buffer, 0, 65536)) > 0)
                {
                    md5.TransformBlock(buffer, 0, count, buffer, 0);
                }
                md5.TransformFinalBlock(arrTmp, 0, 0);
                inputStream.Close();
                var sb = new StringBuilder();
                foreach (byte one in md5.Hash) sb.Append(one.ToString("x2").ToLower());
            return sb.ToString();
            }
            catch (Exception e)
            {
                Log.WriteLog("Ошибка подсчета md5 хеша: " + e.Message, Log.LogWarning);
                if (inputStream != null) inputStream.Close();
                return "";
            }
        }
    }
}
