/*
 * Holds an ordered list of SFile entries for one update scenario and stores it as XML. Save writes
 * a Scenario root with an optional Profile element and one SFile element per file. Load rebuilds
 * the list and drops files whose directory in the profile's file list is inactive. Difference and
 * ReGenerate compare scripts by Id and hash, and the four-argument ReGenerate sorts entries into
 * copy and download scripts. TmpToMain then moves each file's temp copy, named by Id under
 * TempDir\process name, to its target. Only the process-taking constructors set _system and
 * _process, which Load, ReGenerate, TmpToMain and SFile creation rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ModuleClient.Core;
using ModuleClient.FileList;

namespace ModuleClient.Profile
{
    public class FileScript
    {
        /// <summary>
        /// List order matters: PopFile takes from the front, and the GetFile overloads return the
        /// first match.
        /// </summary>
        private readonly List<SFile> _fileCollection = new List<SFile>();
        /// <summary>
        /// Stays null when the parameterless constructor is used.
        /// </summary>
        private readonly Core.System _system;
        private readonly UpdateProcess _process;
        /// <summary>
        /// Written to and read from the filename attribute of the Profile element. Save omits that
        /// element when this is null or empty.
        /// </summary>
        public string ProFilename;

        public FileScript()
        {
        }

        public FileScript(UpdateProcess process)
        {
            _system = process.GetSystem();
            _process = process;
        }

        /// <summary>
        /// Builds new SFile objects bound to this process that keep Filename, Id and hash only.
        /// ClientPath and Lenght are not carried over.
        /// </summary>
        public FileScript(UpdateProcess process, FileScript fileScript)
        {
            _system = process.GetSystem();
            _process = process;
            foreach (var sFile in fileScript.GetFileCollection())
            {
                var newFile = new SFile(sFile.Filename, _process) { Id = sFile.Id };
                newFile.SetHash(sFile.GetHash());
                AddFile(newFile);
            }
        }

        /// <summary>
        /// Adds the same SFile instances, so both scripts share them. AddFilesCopy adds copies
        /// instead.
        /// </summary>
        public void AddFiles(FileScript fileScript)
        {
            foreach (var file in fileScript.GetFileCollection())
            {
                AddFile(file);
            }
        }

        public void AddFilesCopy(FileScript fileScript)
        {
            foreach (var file in fileScript.GetFileCollection())
            {
                var newFile = new SFile(file.Filename, _process) { Id = file.Id };
                newFile.SetHash(file.GetHash());
                AddFile(newFile);
            }
        }

        public void ReGenerate()
        {
            foreach (var file in _fileCollection)
            {
                file.GenerateHash(_process);
            }
        }

        /// <summary>
        /// Each file hashes its real target and compares it with the entry in control that has the
        /// same Id. Control's entry is then added to copy or downLoad, so control must hold every
        /// Id.
        /// </summary>
        public void ReGenerate(FileScript control, FileScript copy, FileScript downLoad)
        {
            foreach (var file in _fileCollection)
            {
                file.GenerateHash(_process, control, copy, downLoad);
            }
        }

        public void AddFile(SFile file)
        {
            _fileCollection.Add(file);
        }

        /// <summary>
        /// An empty filename is logged and returns without writing anything.
        /// </summary>
        public void Save(string filename)
        {
            if (String.IsNullOrEmpty(filename))
            {
                Log.WriteLog("Не правильный файл сценария.", Log.LogType.Error);
                return;
            }

            var doc = new XmlDocument();
            doc.LoadXml("<Scenario></Scenario>");


            if (!String.IsNullOrEmpty(ProFilename))
            {
                var xmlFilename = doc.CreateElement("Profile");
                var attrFilename = doc.CreateAttribute("filename");
                attrFilename.Value = ProFilename;
                try
                {
                    if (xmlFilename.Attributes != null) xmlFilename.Attributes.Append(attrFilename);
                    if (doc.DocumentElement != null) doc.DocumentElement.AppendChild(xmlFilename);
                }
                catch
                {
                    Log.WriteLog("Xml document. Exception: SourceDir: Атрибут не установлен.", Log.LogType.Error);
                    throw;
                }
            }

            foreach (var file in _fileCollection)
            {
                var xmlFile = doc.CreateElement("SFile");

                // The attributes are crossed: filename holds ClientPath and clientPath holds
                // Filename. Load swaps them back, so a save-load round trip keeps both fields in
                // place.
                var attrFilename = doc.CreateAttribute("filename");
                attrFilename.Value = file.ClientPath;
                var attrHash = doc.CreateAttribute("hash");
                attrHash.Value = file.GetHash();
                var attrSource = doc.CreateAttribute("size");
                // Lenght is stored as the size attribute, which Load parses back with int.Parse.
                attrSource.Value = file.Lenght.ToString();
                var attrClient = doc.CreateAttribute("clientPath");
                attrClient.Value = file.Filename;
                try
                {
                    if (xmlFile.Attributes != null) xmlFile.Attributes.Append(attrFilename);
                    if (xmlFile.Attributes != null) xmlFile.Attributes.Append(attrHash);
                    if (xmlFile.Attributes != null) xmlFile.Attributes.Append(attrSource);
                    if (xmlFile.Attributes != null) xmlFile.Attributes.Append(attrClient);
                }
                catch
                {
                    Log.WriteLog("Xml document. Exception: SFile: Атрибут не установлен.", Log.LogType.Error);
                    throw;
                }

                try
                {
                    if (doc.DocumentElement != null) doc.DocumentElement.AppendChild(xmlFile);
                }
                catch
                {
                    Log.WriteLog("Xml document. Exception: SFile: Элемент не установлен.", Log.LogType.Error);
                    throw;
                }
            }

            try
            {
                doc.Save(filename);
            }
            catch (Exception ex)
            {
                Log.WriteLog(String.Format("Xml document. Exception: сохранение файла {0} не возможно. {1}", filename, ex.Message), Log.LogType.Error);
                throw;
            }
        }

        /// <summary>
        /// An empty filename is logged and returns, leaving the current list untouched.
        /// </summary>
        public void Load(string filename)
        {
            if (String.IsNullOrEmpty(filename))
            {
                Log.WriteLog("Не правильный файл сценария.", Log.LogType.Error);
                return;
            }

            var doc = new XmlDocument();
            // A null resolver keeps XmlDocument from fetching external DTDs or entities referenced
            // by the file.
            doc.XmlResolver = null;
            try
            {
                doc.Load(filename);
            }
            catch (Exception ex)
            {
                Log.WriteLog(String.Format("Xml document. Exception. Ошибка загрузки файла: {0}. {1}", filename, ex.Message), Log.LogType.Error);
                throw;
            }

            // The list is cleared only after the file parses, so a load error leaves the old
            // entries in place.
            _fileCollection.Clear();
            if (doc.DocumentElement != null)
            {
                var nodes = doc.DocumentElement.ChildNodes;
                // Only kept files are counted, so Ids run 0, 1, 2… in kept order. A skipped file
                // shifts the Ids of every file after it, and Ids name the temp copies and drive
                // Difference.
                int i = 0;
                foreach (XmlNode node in nodes)
                {
                    try
                    {
                        if (node.Name == "SFile")
                        {
                            if (node.Attributes != null)
                            {
                                // A missing attribute throws here and int.Parse throws on a
                                // non-numeric size. Both go to the catch below, which logs and
                                // rethrows.
                                var hash = node.Attributes["hash"].Value;
                                var size = int.Parse(node.Attributes["size"].Value);
                                var source = node.Attributes["filename"].Value;
                                var client = node.Attributes["clientPath"].Value;

                                var show = true;
                                // This takes the directory part: "bin\app.dll" gives "bin". A name
                                // with no backslash gives an empty string.
                                var i2 = client.LastIndexOf(@"\");
                                var client2 = "";
                                if (i2 != -1)
                                {
                                    client2 = client.Remove(i2);
                                }
                                LDir dir;
                                // A path without a colon is relative to MainDir. A leading
                                // backslash avoids a doubled separator: "\bin\a.dll" and
                                // "bin\a.dll" both look up MainDir + "\bin". A path with a colon
                                // is looked up as given.
                                if (client.IndexOf(":") == -1)
                                {
                                    if (client.Length > 0 && client.IndexOf(@"\") == 0)
                                    {
                                        dir = _system.GetManagerProfile().GetFileList().GetDirInner(_system.GetConfig().MainDir + client2);
                                    }
                                    else
                                    {
                                        dir = _system.GetManagerProfile().GetFileList().GetDirInner(_system.GetConfig().MainDir + @"\" + client2);
                                    }
                                }
                                else
                                {
                                    dir = _system.GetManagerProfile().GetFileList().GetDirInner(client2);
                                }
                                // If no directory entry is found, the file is kept.
                                if (dir != null) show = dir.Active;
                                if (show)
                                {
                                    var file = new SFile(_process);
                                    file.SetFilename(client);
                                    file.SetHash(hash);
                                    file.Lenght = size;
                                    file.ClientPath = source;
                                    file.Id = i;
                                    i++;

                                    AddFile(file);
                                }
                            }
                        }
                        else if (node.Name == "Profile")
                        {
                            if (node.Attributes != null) ProFilename = node.Attributes["filename"].Value;
                        }
                    }
                    catch
                    {
                        // A single bad node aborts the whole load, leaving the list holding only
                        // the entries read before it.
                        Log.WriteLog("Xml document. Exception: " + node.Name + ": Атрибут не найден.", Log.LogType.Error);
                        throw;
                    }
                }
            }
        }

        public List<SFile> GetFileCollection()
        {
            return _fileCollection;
        }

        public SFile GetFile(int id)
        {
            return _fileCollection.FirstOrDefault(sFile => sFile.Id == id);
        }

        public SFile GetFile(string name)
        {
            return _fileCollection.FirstOrDefault(sFile => sFile.Filename == name);
        }

        /// <summary>
        /// Removes and returns the head entry, or returns null when the list is empty.
        /// </summary>
        public SFile PopFile()
        {
            if (_fileCollection.Count == 0)
            {
                return null;
            }
            var sFile = _fileCollection[0];
            _fileCollection.Remove(sFile);
            return sFile;
        }

        /// <summary>
        /// Keeps this script's entries whose Id also exists in inScript with a different hash. Ids
        /// missing from inScript are skipped. For example, {0:h1, 1:h2} against {0:h1, 1:h3} gives
        /// {1}.
        /// </summary>
        public FileScript Difference(FileScript inScript)
        {
            var resultScript = new FileScript(_process);
            foreach (var file in _fileCollection)
            {
                var file2 = inScript.GetFile(file.Id);
                if (file2 != null && file.GetHash() != file2.GetHash())
                {
                    resultScript.AddFile(file);
                }
            }

            return resultScript;
        }

        /// <summary>
        /// Returns how many moves failed. Each failure is logged and the loop continues with the
        /// next file.
        /// </summary>
        public int TmpToMain()
        {
            var i = 0;
            foreach (var sFile in _fileCollection)
            {
                if (sFile.Filename.IndexOf(":") != -1)
                {
                    try
                    {
                        // Directory.CreateDirectory also creates missing parent folders, so making
                        // and then deleting a sibling "_t" folder ensures the destination
                        // directory exists before the move.
                        if (!Directory.Exists(sFile.Filename + "_t"))
                        {
                            Directory.CreateDirectory(sFile.Filename + "_t");
                        }
                        Directory.Delete(sFile.Filename + "_t");

                        // Any existing target is deleted first, because File.Move fails when the
                        // destination exists.
                        if (File.Exists(sFile.Filename))
                        {
                            File.Delete(sFile.Filename);
                        }
                        // ReSharper disable AssignNullToNotNullAttribute
                        File.Move(_system.GetConfig().TempDir + @"\" + _process.GetName() + @"\" + sFile.Id, sFile.Filename);
                        // ReSharper restore AssignNullToNotNullAttribute
                    }
                    catch (Exception ex)
                    {
                        i++;
                        Log.WriteLog(String.Format("Не удалось переместить временный файл: {0}\\{1}\\{2}  в {3}. {4}", _system.GetConfig().TempDir, _process.GetName(),
                                                     sFile.Id, sFile.Filename, ex.Message), Log.LogType.Error);
                    }
                }
                else
                {
                    try
                    {
                        // Same steps as the absolute branch, with the target resolved under
                        // MainDir.
                        var filename2 = _system.GetConfig().MainDir + @"\" + sFile.Filename + "_t";
                        if (!Directory.Exists(filename2))
                        {
                            Directory.CreateDirectory(filename2);
                        }
                        Directory.Delete(filename2);
                        var filename = _system.GetConfig().MainDir + @"\" + sFile.Filename;
                        if (File.Exists(filename))
                        {
                            File.Delete(filename);
                        }
                        // ReSharper disable AssignNullToNotNullAttribute
                        File.Move(_system.GetConfig().TempDir + @"\" + _process.GetName() + @"\" + sFile.Id, filename);
                        // ReSharper restore AssignNullToNotNullAttribute
                    }
                    catch (Exception ex)
                    {
                        i++;
                        Log.WriteLog(String.Format("Не удалось переместить временный файл: {0}\\{1}\\{2}  в {3}\\{4}. {5}", _system.GetConfig().TempDir, _process.GetName(),
                                                     sFile.Id, _system.GetConfig().MainDir, sFile.Filename, ex.Message), Log.LogType.Error);
                    }
                }
            }
            return i;
        }
    }
}
