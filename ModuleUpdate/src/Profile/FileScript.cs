/*
 * Models a scenario: the list of files a profile distributes, each with a server path (Filename),
 * a path on the client (ClientPath), an MD5 hash and a size. ReGenerate builds that list from the
 * profile's directory masks on disk and hashes every file. Save and Load move the list to and from
 * an XML Scenario document. Difference compares two scenarios by matching this side's Filename to
 * the other side's ClientPath and comparing hashes. NetSendFiles uses these results to decide
 * which files to request from a client or serve to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ModuleUpdate.Core;

namespace ModuleUpdate.Profile
{
    public class FileScript
    {
        /// <summary>
        /// Profile file name that Load fills from a scenario's Profile element.
        /// </summary>
        public string ProFilename;
        /// <summary>
        /// Null for scenarios made with the parameterless constructor. ReGenerate and Save read it,
        /// so they need a scenario built with a profile.
        /// </summary>
        private readonly Profile _profile;
        private readonly List<SFile> _fileCollection = new List<SFile>();

        public FileScript()
        {
        }

        public FileScript(Profile profile)
        {
            _profile = profile;
        }

        // Регенерация сценария
        private void ReGenerate(DirectoryInfo dir, string mask, string outDirectory)
        {
            // Adds every file matching mask anywhere below dir. With an outDirectory, the client
            // path keeps the file's subfolder below dir: dir C:\Main\bin, file C:\Main\bin\x\a.dll
            // and outDirectory lib give lib\x\a.dll. Without one, the client path is just the file
            // name.
            foreach (FileInfo file in dir.GetFiles(mask, SearchOption.AllDirectories))
            {
                var sFile = new SFile(string.Format("{0}\\{1}", file.DirectoryName, file.Name));
                if (outDirectory != null)
                {
                    if (dir.FullName.Length < file.DirectoryName.Length)
                    {
                        string sPath = file.DirectoryName.Remove(0, dir.FullName.Length);
                        // Strips the separator left after cutting off dir's path, so the subfolder
                        // part does not start with a backslash.
                        if (sPath[0] == '\\')sPath = sPath.Remove(0, 1);
                        sFile.ClientPath = string.Format("{0}\\{1}\\{2}", outDirectory, sPath, file.Name);    
                    }
                    else
                    {
                        sFile.ClientPath = string.Format("{0}\\{1}", outDirectory, file.Name);
                    }
                }
                else
                {
                    sFile.ClientPath = file.Name;
                }
                AddFile(sFile);
            }
        }

        /// <summary>
        /// Clears the list and rebuilds it from every mask of the profile, then hashes all files.
        /// Mask directories lose their trailing slashes and, when they contain no ':', are taken
        /// relative to MainDir. A missing directory, or a literal file that does not exist, is only
        /// logged and skipped.
        /// </summary>
        public void ReGenerate()
        {
            _fileCollection.Clear();
            string mainDir = _profile.GetSystem().GetConfig().MainDir;
            List<Mask> maskCollection = _profile.GetMaskCollection();
            foreach (Mask mask in maskCollection)
            {
                if(mask.Directory == null)continue;
                string dirPath = mask.Directory;
                if (dirPath.Length != 0)
                {
                    while (dirPath.Length > 0 && (dirPath[dirPath.Length - 1] == '\\' || dirPath[dirPath.Length - 1] == '/'))
                    {
                        dirPath = dirPath.Remove(dirPath.Length - 1, 1);
                    }
                }
                // Example: MainDir C:\Main and Directory bin\ become C:\Main\bin.
                if (dirPath.IndexOf(":") == -1)
                {
                    dirPath = string.Format("{0}\\{1}", mainDir, dirPath);
                }
                if (!Directory.Exists(dirPath))
                {
                    Log.WriteLog("Генератор сценария: Не найден путь: " + mask.Directory, Log.LogWarning);
                    continue;
                }
                DirectoryInfo dir = new DirectoryInfo(dirPath);
                foreach (string m in mask.MaskCollection)
                {
                    // A mask without '*' is treated as one literal file name under the directory.
                    // Its client path is OutDirectory\name, or just the name when OutDirectory is
                    // null. Only '*' switches to the recursive search.
                    if (m.IndexOf("*") == -1)
                    {
                        string fileName = string.Format("{0}\\{1}", dir.FullName, m);
                        if (!File.Exists(fileName))
                        {
                            Log.WriteLog(string.Format("Генератор сценария: Профиль: {0} : Не найден файл: {1}", _profile.GetFilename(), fileName), Log.LogWarning);
                            continue;
                        }
                        var sFile = new SFile(fileName) {ClientPath = mask.OutDirectory != null ? mask.OutDirectory + "\\" + m : m};
                        AddFile(sFile);
                    }
                    else
                    {
                        ReGenerate(dir, m, mask.OutDirectory);
                    }
                }
            }

            // Hashing happens after all masks are processed. A file that cannot be read gets an
            // empty hash, and Save then leaves that entry out.
            foreach (SFile file in _fileCollection)
            {
                file.GenerateHash();
            }
        }

        /// <summary>
        /// Returns a new scenario for the same profile holding this scenario's entries that are new
        /// or changed compared with inScript. An entry is kept when no inScript entry has a
        /// ClientPath equal to its Filename, or when the hashes differ. Entries found only in
        /// inScript are not reported, and the kept SFile objects are shared, not copied.
        /// </summary>
        public FileScript Difference(FileScript inScript)
        {
            var difFileScript = new FileScript(_profile);
            foreach (SFile sFile in _fileCollection)
            {
                SFile file = inScript.GetFileFromClient(sFile.Filename);
                if (file != null)
                {
                    if (sFile.GetHash() != file.GetHash())
                    {
                        difFileScript.AddFile(sFile);
                        continue;
                    }
                }
                else
                {
                    difFileScript.AddFile(sFile);
                }
            }
            return difFileScript;
        }

        public void AddFile(SFile file)
        {
            _fileCollection.Add(file);
        }

        /// <summary>
        /// Writes a Scenario root with a Profile element naming the profile, then one SFile element
        /// per entry with filename, hash, size and clientPath. Entries with a null or empty hash
        /// are skipped. A null or empty file name is only logged; every other failure is logged and
        /// rethrown.
        /// </summary>
        public void Save(string filename)
        {
            if (string.IsNullOrEmpty(filename)){Log.WriteLog("Не правильный файл сценария.", Log.LogError);return;}
            var doc = new XmlDocument(); //создаем экземпляр
            doc.LoadXml("<Scenario></Scenario>");
            XmlNode element = doc.CreateElement("Profile"); //создаем элемент
            XmlAttribute attr = doc.CreateAttribute("filename"); //создаем атрибут
            attr.Value = _profile.GetFilename();
            try
            {
                if (element.Attributes != null) element.Attributes.Append(attr); //добавляем атрибут в элемент
                if (doc.DocumentElement != null) doc.DocumentElement.AppendChild(element);//создаем и добавляем элемент на прямую 

            }
            catch
            {
                Log.WriteLog("Xml document. Exception: Profile: Атрибут не установлен.", Log.LogError);
                throw;
            }

            foreach (SFile file in _fileCollection)
            {
                string s = file.GetHash();
                if(string.IsNullOrEmpty(s))continue;
                XmlNode xmlSFile = doc.CreateElement("SFile"); 
                XmlAttribute xmlSFileFilename = doc.CreateAttribute("filename");
                xmlSFileFilename.Value = file.Filename;
                XmlAttribute xmlSFileHash = doc.CreateAttribute("hash");
                xmlSFileHash.Value = file.GetHash();
                XmlAttribute xmlSFileSize = doc.CreateAttribute("size");
                xmlSFileSize.Value = file.Lenght.ToString();
                XmlAttribute xmlSFileClientName = doc.CreateAttribute("clientPath");
                xmlSFileClientName.Value = file.ClientPath;
                try
                {
                    if (xmlSFile.Attributes != null)
                    {
                        xmlSFile.Attributes.Append(xmlSFileFilename); 
                        xmlSFile.Attributes.Append(xmlSFileHash);
                        xmlSFile.Attributes.Append(xmlSFileSize);
                        xmlSFile.Attributes.Append(xmlSFileClientName);
                    }
                }
                catch (Exception)
                {
                    Log.WriteLog("Xml document. Exception: SFile: Атрибут не установлен.", Log.LogError);
                    throw;
                }
                try
                {
                    if (doc.DocumentElement != null) doc.DocumentElement.AppendChild(xmlSFile);//создаем и добавляем элемент на прямую 
                }
                catch (Exception)
                {
                    Log.WriteLog("Xml document. Exception: SFile: Элемент не установлен.", Log.LogError);
                    throw;
                }
            }
            try
            {
                doc.Save(filename); //сохраняем в файл
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: сохранение файла" + filename + "не возможно.", Log.LogError);
                throw;
            }
        }

        /// <summary>
        /// Replaces the list with the SFile elements of an XML scenario and sets ProFilename from
        /// its Profile element. XmlResolver is null, so the parser does not fetch external
        /// resources. Unlike ClientList.Load, a missing attribute or a bad size aborts the whole
        /// load with a rethrown exception, and the entries read so far stay in the list.
        /// </summary>
        public void Load(string filename)
        {
            if (string.IsNullOrEmpty(filename)){Log.WriteLog("Не правильный файл сценария.", Log.LogError); return;}
            var doc = new XmlDocument {XmlResolver = null};
            try
            {
                doc.Load(filename);
            }
            catch (Exception e)
            {
                Log.WriteLog(string.Format("Xml document. Exception. Ошибка загрузки файла: {0}. {1}", filename, e.Message), Log.LogError);
                throw;
            }
            // The list is cleared only after the document has parsed, so a file that fails to load
            // leaves the previous entries in place.
            _fileCollection.Clear();
            if (doc.DocumentElement != null)
            {
                XmlNodeList nodeList = doc.DocumentElement.ChildNodes;
                foreach (XmlNode node in nodeList)
                {

                    try
                    {
                        if (node.Name == "SFile")
                        {
                            if(node.Attributes == null)continue;
                            string filename2 = node.Attributes["filename"].Value;
                            string hash = node.Attributes["hash"].Value;              
                            int size = int.Parse(node.Attributes["size"].Value);
                            string clientName = node.Attributes["clientPath"].Value;
                            var sFile = new SFile
                                            {
                                                Lenght = size,
                                                ClientPath = clientName
                                            };
                            sFile.SetFilename(filename2);
                            sFile.SetHash(hash); 
                            AddFile(sFile);
                        }
                        else if (node.Name == "Profile")
                        {
                            if (node.Attributes != null) ProFilename = node.Attributes["filename"].Value;
                        }
                    }
                    catch
                    {
                        Log.WriteLog("Xml document. Exception: " + node.Name + ": Атрибут не найден.", Log.LogError);
                        throw;
                    }
                }
            }
        }

        public List<SFile> GetFileCollection()
        {
            return _fileCollection;
        }
        public SFile GetFile(int index)
        {
            return index < _fileCollection.Count && index >= 0 ? _fileCollection[index] : null;
        }

        /// <summary>
        /// Exact, case-sensitive match on Filename; the first match wins, and null means no entry
        /// matched.
        /// </summary>
        public SFile GetFile(string filename)
        {
            foreach (var file in _fileCollection)
            {
                if (file.Filename == filename)return file;
            }
            return null;
        }

        /// <summary>
        /// Same search on ClientPath, which Difference and NetSendFiles use to pair entries across
        /// the server and client sides of a sync.
        /// </summary>
        public SFile GetFileFromClient(string filename)
        {
            foreach (var file in _fileCollection)
            {
                if (file.ClientPath == filename) return file;
            }
            return null;
        }
    }
}
