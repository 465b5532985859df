/*
 * Reads server settings from an XML file whose root holds one element per setting, each with a
 * single attribute, and writes them back in the same shape. Load overwrites only the fields whose
 * elements appear in the file, leaving the rest at their current values, and then derives the
 * backup directory from the source directory if none was given. Save builds a new SysConfig
 * document from the current field values. GetFullPath resolves relative names against MainDir, so
 * its result depends on Load having set MainDir. Failures while reading or writing are logged and
 * then rethrown to the caller.
 */
using System;
using System.Xml;

namespace ModuleUpdate.Core
{
    /// <summary>
    /// Server settings held in memory, with defaults used for any element the config file leaves
    /// out.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// "NULL" marks a directory that has not been set; Load checks BackUpDir against it.
        /// </summary>
        public string MainDir = "NULL";
        /// <summary>
        /// BackUpDir stays "NULL" until Load either reads it from the file or derives it from
        /// MainDir.
        /// </summary>
        public string BackUpDir = "NULL";
        public string FileProfiles = "profiles.xml";
        public string FileClients = "clients.xml";
        /// <summary>
        /// Address and Port are kept as strings exactly as read from the file, and nothing in this
        /// class validates them.
        /// </summary>
        public string Address = "0.0.0.0";
        public string Port = "8081";
        public string ProfilesPath = "profiles";
        /// <summary>
        /// Read from the Fone element through bool.Parse, which accepts true or false in any letter
        /// case and throws on any other text.
        /// </summary>
        public bool FoneStart = false;

        /// <summary>
        /// Returns false only for an empty file name; a missing file or a bad attribute is logged
        /// and rethrown.
        /// </summary>
        public bool Load(string filename)
        {
            // A null name is treated the same as an empty one, and no field changes before the
            // method returns.
            if(String.IsNullOrEmpty(filename))
            {
                Log.WriteLog("Не правильный файл конфига.", Log.LogError);
                return false;
            }

            // A new document is built on each call, so nothing from an earlier Load is reused
            // except the field values themselves.
            var xmlDoc = new XmlDocument();
            try
            {
                // A missing file and malformed XML both throw here and end up in the same catch
                // below.
                xmlDoc.Load(filename);
            }
            catch
            {
                Log.WriteLog(string.Format("Xml document. Exception. Файл конфига: {0} не найден",filename), Log.LogWarning);
                // Rethrowing at this point leaves every field unchanged, because no element has
                // been read yet; System.Start catches this and keeps the defaults.
                throw;
            }

            if (xmlDoc.DocumentElement != null)
            {
                // ChildNodes also yields comment and text nodes, whose Attributes is null, so the
                // check below skips them.
                var nodes = xmlDoc.DocumentElement.ChildNodes;

                // Elements are matched by name and unknown ones are ignored; a later duplicate
                // overwrites an earlier one.
                foreach(XmlNode node in nodes)
                {
                    // An exception ends the loop: fields set by earlier elements keep their new
                    // values, while later elements are never read.
                    try
                    {
                        // A known element missing its attribute throws NullReferenceException
                        // here, and an invalid Fone value throws in bool.Parse; both are rethrown
                        // after logging.
                        if (node.Attributes != null)
                            if (node.Name == "SourceDir")
                                MainDir = node.Attributes["dir"].Value;
                            else if (node.Name == "BackupDir")
                                BackUpDir = node.Attributes["dir"].Value;
                            else if (node.Name == "FileProfile")
                                FileProfiles = node.Attributes["filename"].Value;
                            else if (node.Name == "FileClients")
                                FileClients = node.Attributes["filename"].Value;
                            else if (node.Name == "Address")
                                Address = node.Attributes["arg"].Value;
                            else if (node.Name == "Port")
                                Port = node.Attributes["arg"].Value;
                            else if (node.Name == "Profiles")
                                ProfilesPath = node.Attributes["path"].Value;
                            else if (node.Name == "Fone")
                                FoneStart = bool.Parse(node.Attributes["arg"].Value);
                    }
                    catch
                    {
                        Log.WriteLog("Xml document. Exception: " + node.Name +": Атрибут не найден.", Log.LogWarning);
                        throw;
                    }
                }
            }

            // With no BackupDir in the file the backup path follows the source dir, e.g. MainDir
            // "D:/src" gives "D:/src/backup/".
            if(BackUpDir == "NULL")
                BackUpDir = MainDir + "/backup/";

            // The result is true even when the file sets nothing; with the defaults kept, MainDir
            // "NULL" turns BackUpDir into "NULL/backup/".
            return true;
        }

        /// <summary>
        /// Writes every setting as its own element with one attribute, the same names Load reads,
        /// so saving and reloading keep the values.
        /// </summary>
        public void Save(string filename)
        {
            // Unlike Load, an empty name throws here instead of returning false.
            if (String.IsNullOrEmpty(filename))
            {
                Log.WriteLog("Не правильный файл конфига.", Log.LogError);
                // The exception carries no message, so the log entry is the only record of the
                // reason.
                throw new Exception();
            }

            var xmlDoc = new XmlDocument();
            // The document is built from scratch on each call, so any element in the file that
            // Load ignored is not carried over to the new file.
            xmlDoc.LoadXml("<SysConfig></SysConfig>");

            // Every block below follows the same steps: create the element and its attribute, copy
            // the field value, attach the attribute and append the element to the root, so the
            // elements appear in the file in block order.
            XmlNode newElem = xmlDoc.CreateElement("SourceDir");
            XmlAttribute newAtrib = xmlDoc.CreateAttribute("dir");
            newAtrib.Value = MainDir;
            try
            {
                if (newElem.Attributes != null)
                    newElem.Attributes.Append(newAtrib);
                if (xmlDoc.DocumentElement != null)
                    xmlDoc.DocumentElement.AppendChild(newElem);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: SourceDir: Атрибут не установлен.", Log.LogError);
                throw;
            }

            // BackUpDir is written as it currently stands, including a path that Load derived from
            // MainDir, so a later reload reads it as an explicit BackupDir.
            newElem = xmlDoc.CreateElement("BackupDir");
            newAtrib = xmlDoc.CreateAttribute("dir");
            newAtrib.Value = BackUpDir;
            try
            {
                if (newElem.Attributes != null)
                    newElem.Attributes.Append(newAtrib);
                if (xmlDoc.DocumentElement != null)
                    xmlDoc.DocumentElement.AppendChild(newElem);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: SourceDir: Атрибут не установлен.", Log.LogError);
                throw;
            }

            // The singular element name FileProfile is the name Load checks for when filling
            // FileProfiles.
            newElem = xmlDoc.CreateElement("FileProfile");
            newAtrib = xmlDoc.CreateAttribute("filename");
            newAtrib.Value = FileProfiles;
            try
            {
                if (newElem.Attributes != null)
                    newElem.Attributes.Append(newAtrib);
                if (xmlDoc.DocumentElement != null)
                    xmlDoc.DocumentElement.AppendChild(newElem);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: FileProfile: Атрибут не установлен.", Log.LogError);
                throw;
            }

            newElem = xmlDoc.CreateElement("FileClients");
            newAtrib = xmlDoc.CreateAttribute("filename");
            newAtrib.Value = FileClients;
            try
            {
                if (newElem.Attributes != null)
                    newElem.Attributes.Append(newAtrib);
                if (xmlDoc.DocumentElement != null)
                    xmlDoc.DocumentElement.AppendChild(newElem);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: FileClients: Атрибут не установлен.", Log.LogError);
                throw;
            }

            // Address and Port are written back as the strings they were stored as, with no
            // formatting.
            newElem = xmlDoc.CreateElement("Address");
            newAtrib = xmlDoc.CreateAttribute("arg");
            newAtrib.Value = Address;
            try
            {
                if (newElem.Attributes != null)
                    newElem.Attributes.Append(newAtrib);
                if (xmlDoc.DocumentElement != null)
                    xmlDoc.DocumentElement.AppendChild(newElem);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: Address: Атрибут не установлен.", Log.LogError);
                throw;
            }

            newElem = xmlDoc.CreateElement("Port");
            newAtrib = xmlDoc.CreateAttribute("arg");
            newAtrib.Value = Port;
            try
            {
                if (newElem.Attributes != null)
                    newElem.Attributes.Append(newAtrib);
                if (xmlDoc.DocumentElement != null)
                    xmlDoc.DocumentElement.AppendChild(newElem);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: Port: Атрибут не установлен.", Log.LogError);
                throw;
            }

            // The path attribute name matches what Load reads into ProfilesPath.
            newElem = xmlDoc.CreateElement("Profiles");
            newAtrib = xmlDoc.CreateAttribute("path");
            newAtrib.Value = ProfilesPath;
            try
            {
                if (newElem.Attributes != null)
                    newElem.Attributes.Append(newAtrib);
                if (xmlDoc.DocumentElement != null)
                    xmlDoc.DocumentElement.AppendChild(newElem);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: Port: Атрибут не установлен.", Log.LogError);
                throw;
            }

            newElem = xmlDoc.CreateElement("Fone");
            newAtrib = xmlDoc.CreateAttribute("arg");
            // bool.ToString gives "True" or "False", which bool.Parse in Load reads back.
            newAtrib.Value = FoneStart.ToString();
            try
            {
                if (newElem.Attributes != null)
                    newElem.Attributes.Append(newAtrib);
                if (xmlDoc.DocumentElement != null)
                    xmlDoc.DocumentElement.AppendChild(newElem);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: Tmp: Атрибут не установлен.", Log.LogError);
                throw;
            }

            try
            {
                // XmlDocument.Save replaces an existing file; if it fails, for example because the
                // directory is missing or access is denied, the error is logged with its message
                // and rethrown.
                xmlDoc.Save(filename);
            }
            catch (Exception ex)
            {
                Log.WriteLog(String.Format("Xml document. Exception: сохранение файла {0} не возможно. {1}", filename, ex.Message), Log.LogError);
                throw;
            }
        }

        /// <summary>
        /// A name with no colon counts as relative and is joined to MainDir, e.g. "a.xml" becomes
        /// "&lt;MainDir&gt;/a.xml"; a name with a drive colon is returned unchanged.
        /// </summary>
        public string GetFullPath(string filename)
        {
            // Any colon at all counts as absolute, so "C:/data/a.xml" is returned unchanged, while
            // "sub/a.xml" with MainDir "D:/src" becomes "D:/src/sub/a.xml". A name with a leading
            // slash is still joined, so "/a.xml" gives "D:/src//a.xml". A null name throws at
            // IndexOf.
            if (filename.IndexOf(":") < 0)
                return MainDir + "/" + filename;

            return filename;
        }
    }
}
