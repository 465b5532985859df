/*
 * One file entry of a scenario. It holds the target path (relative to MainDir, or absolute when it
 * contains a colon), an Id that also names its downloaded copy under TempDir\process name, a
 * stored MD5 hash, a size and a second path. Hashes come from GetMd5Hash, where an empty string
 * stands for a missing or unreadable file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ModuleClient.Profile
{
    public class SFile
    {
        public int Id;
        public string Filename;
        private string _hash;
        public string ClientPath;
        public int Lenght;
        private readonly UpdateProcess _updateProcess;

        public SFile(UpdateProcess updateProcess)
        {
            Filename = null;
            _updateProcess = updateProcess;
        }

        public SFile(string filename, UpdateProcess updateProcess)
        {
            Filename = filename;
            _updateProcess = updateProcess;
        }


        /// <summary>
        /// This is the same path TmpToMain moves from.
        /// </summary>
        public string GetNameTemp()
        {
            return _updateProcess.GetSystem().GetConfig().TempDir + @"\" + _updateProcess.GetName() + @"\" + Id;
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
        /// Prefers the temp copy's hash. If that copy is missing or TempDir is null, it hashes the
        /// target, either absolute or under MainDir.
        /// </summary>
        public void GenerateHash(UpdateProcess process)
        {
            var temDir = process.GetSystem().GetConfig().TempDir;
            if (temDir != null)
            {
                _hash = GetMd5Hash(temDir + @"\" + process.GetName() + @"\" + Id);
                if (_hash != "")
                    return;
            }
            _hash = Filename.IndexOf(":") != -1
                ? GetMd5Hash(Filename)
                : GetMd5Hash(process.GetSystem().GetConfig().MainDir + @"\" + Filename);

            return;
        }

        /// <summary>
        /// If the target already matches control, nothing is added. If only the temp copy matches,
        /// control's entry goes to copy, and otherwise it goes to downLoad. A missing control Id
        /// makes file null.
        /// </summary>
        public void GenerateHash(UpdateProcess process, FileScript control, FileScript copy, FileScript downLoad)
        {
            _hash = Filename.IndexOf(":") != -1
                ? GetMd5Hash(Filename)
                : GetMd5Hash(process.GetSystem().GetConfig().MainDir + @"\" + Filename);

            var file = control.GetFile(Id);
            if (_hash == file.GetHash()) return;
            var tempDir = process.GetSystem().GetConfig().TempDir;
            if (tempDir != null)
            {
                _hash = GetMd5Hash(tempDir + @"\" + process.GetName() + @"\" + Id);
                if (_hash == file.GetHash())
                {
                    copy.AddFile(file);
                    return;
                }
            }
            downLoad.AddFile(file);

            return;
        }

        protected string GetMd5Hash(string filename)
        {
            if (!System.IO.File.Exists(filename)) return "";

            Stream fs = null;
            try
            {
                fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The empty buffer closes the hash after the 64 KB blocks have been streamed
                // through TransformBlock.
                var buf = new byte[] { };
                var md5 = MD5.Create();
                var data = new byte[65536];
                int count;
                while ((count = fs.Read(data, 0, 65536)) > 0)
                {
                    md5.TransformBlock(data, 0, count, data, 0);
                }
                md5.TransformFinalBlock(buf, 0, 0);
                fs.Close();

                var sb = new StringBuilder();
                foreach (byte h in md5.Hash)
                {
                    // The result is 32 lower-case hex characters, the same form as the stored
                    // hashes it is compared with.
                    sb.Append(h.ToString("x2").ToLower());
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Read errors are logged and return an empty string, the same result as a missing
                // file.
                Core.Log.WriteLog("Ошибка подсчета md5 хеша: " + ex.Message, 0);
                if (fs != null) fs.Close();
                return "";
            }
        }
    }
}
