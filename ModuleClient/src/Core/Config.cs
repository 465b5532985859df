/*
 * Holds the client's settings with built-in defaults and reads or writes them as an XML file where
 * each child of the root element carries one setting in an attribute. Load overwrites only the
 * fields whose element names it recognises, ignores any other element and does not check the
 * root's name. Save builds a new document with root SysConfig, adds one element per setting in a
 * fixed order, and writes it to disk. Failures are logged through Log.WriteLog and then rethrown,
 * so callers must catch them. TimeoutProfiles and FileClients are neither read nor written here.
 */
using System;
using System.Xml;

namespace ModuleClient.Core
{
    /// <summary>
    /// Конфигурация клиента
    /// </summary>
    public class Config
    {
        /// <summary>
        /// The default is the literal text "NULL" and is kept unless a TargetDir element supplies a
        /// dir attribute.
        /// </summary>
        public string MainDir = "NULL"; //Каталог с исполняемыми файлами клиента!

        public string FileProfiles = "profiles.xml";
        public string FileClients = "clients.xml";
        public string TempDir = "tmp"; //Название временного каталога
        public string Address = "127.0.0.1"; //Адресс сервера обновлений
        public string Port = "8081"; //Порт сервера обновлений
        public string ProfilesPath = "profiles"; //Папка с профилями на сервере!

        /// <summary>
        /// Load raises any value below 1 to 1, so a stored "0" or "-5" becomes 1.
        /// </summary>
        public int TimeoutFiles = 1; //Время авто обновления файлов и получения новых профилей. В минутах.
        /// <summary>
        /// Neither Load nor Save touches this field, so it keeps its default of 2 unless other code
        /// assigns it.
        /// </summary>
        public int TimeoutProfiles = 2; //Время авто обновления файлов для существующих профилей. В минутах.

        /// <summary>
        /// Defaults to false and is stored under the element Fone as "True" or "False", the form
        /// that Boolean.Parse reads back.
        /// </summary>
        public bool FoneStart;

        public void Load(string filename)
        {
            // A null or empty name is logged and then raised as a plain Exception, while Save only
            // logs and returns in the same case.
            if (string.IsNullOrEmpty(filename))
            {
                Log.WriteLog("Не правильный файл конфига.", Log.LogType.Error);
                throw new Exception();
            }

            XmlDocument xmlConfig = new XmlDocument();

            try
            {
                // A missing file or malformed XML is logged as a warning and rethrown unchanged.
                xmlConfig.Load(filename);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception. Ошибка загрузки файла: " + filename, Log.LogType.Warning);
                throw;
            }

            // A document with no root element leaves every field at its current value.
            if (xmlConfig.DocumentElement != null)
            {
                XmlNodeList list = xmlConfig.DocumentElement.ChildNodes;
                foreach (XmlNode xn in list)
                {
                    try
                    {
                        // If an element lacks the expected attribute, the indexer returns null and
                        // reading Value throws. The catch logs the element name and rethrows, and
                        // any fields already set earlier in the loop keep their new values.
                        if (xn.Name == "TargetDir")
                        {
                            if (xn.Attributes != null) MainDir = xn.Attributes["dir"].Value;
                        }
                        else if (xn.Name == "FileProfile")
                        {
                            if (xn.Attributes != null) FileProfiles = xn.Attributes["filename"].Value;
                        }
                        else if (xn.Name == "Address")
                        {
                            if (xn.Attributes != null) Address = xn.Attributes["arg"].Value;
                        }
                        else if (xn.Name == "Port")
                        {
                            if (xn.Attributes != null) Port = xn.Attributes["arg"].Value;
                        }
                        else if (xn.Name == "ProfilesPath")
                        {
                            if (xn.Attributes != null) ProfilesPath = xn.Attributes["arg"].Value;
                        }
                        else if (xn.Name == "TimeoutFiles")
                        {
                            // Int32.Parse throws on non-numeric text, which leads to the same
                            // log-and-rethrow path.
                            if (xn.Attributes != null) TimeoutFiles = Int32.Parse(xn.Attributes["arg"].Value);
                            if (TimeoutFiles < 1) TimeoutFiles = 1;
                        }
                        else if (xn.Name == "Tmp")
                        {
                            if (xn.Attributes != null) TempDir = xn.Attributes["arg"].Value;
                        }
                        else if (xn.Name == "Fone")
                        {
                            // Boolean.Parse accepts "true" or "false" in any letter case and
                            // throws on anything else, such as "1".
                            if (xn.Attributes != null) FoneStart = Boolean.Parse(xn.Attributes["arg"].Value);
                        }
                    }
                    catch
                    {
                        Log.WriteLog("Xml document. Exception: " + xn.Name + ": Атрибут не найден.", Log.LogType.Warning);
                        throw;
                    }
                }
            }
        }

        public void Save(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                Log.WriteLog("Не правильный файл конфига.", Log.LogType.Error);
                return;
            }

            XmlDocument xmlConfig = new XmlDocument();
            // A fresh root is built on every save, so elements that Load ignores are lost when the
            // file is rewritten.
            xmlConfig.LoadXml("<SysConfig></SysConfig>");
            XmlNode xnode = xmlConfig.CreateElement("TargetDir");
            XmlAttribute xattr = xmlConfig.CreateAttribute("dir");
            // Each block below follows the same pattern: create the element, put the value into
            // its attribute, and append it to the root.
            xattr.Value = MainDir;
            try
            {
                if (xnode.Attributes != null) xnode.Attributes.Append(xattr);
                if (xmlConfig.DocumentElement != null) xmlConfig.DocumentElement.AppendChild(xnode);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: TargetDir: Атрибут не установлен.", Log.LogType.Error);
                throw;
            }

            xnode = xmlConfig.CreateElement("FileProfile");
            xattr = xmlConfig.CreateAttribute("filename");
            xattr.Value = FileProfiles;
            try
            {
                if (xnode.Attributes != null) xnode.Attributes.Append(xattr);
                if (xmlConfig.DocumentElement != null) xmlConfig.DocumentElement.AppendChild(xnode);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: Maindir: Атрибут не установлен.", Log.LogType.Error);
                throw;
            }

            xnode = xmlConfig.CreateElement("Address");
            xattr = xmlConfig.CreateAttribute("arg");
            xattr.Value = Address;
            try
            {
                if (xnode.Attributes != null) xnode.Attributes.Append(xattr);
                if (xmlConfig.DocumentElement != null) xmlConfig.DocumentElement.AppendChild(xnode);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: Address: Атрибут не установлен.", Log.LogType.Error);
                throw;
            }

            xnode = xmlConfig.CreateElement("Port");
            xattr = xmlConfig.CreateAttribute("arg");
            xattr.Value = Port;
            try
            {
                if (xnode.Attributes != null) xnode.Attributes.Append(xattr);
                if (xmlConfig.DocumentElement != null) xmlConfig.DocumentElement.AppendChild(xnode);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: Port: Атрибут не установлен.", Log.LogType.Error);
                throw;
            }

            xnode = xmlConfig.CreateElement("ProfilesPath");
            xattr = xmlConfig.CreateAttribute("arg");
            xattr.Value = ProfilesPath;
            try
            {
                if (xnode.Attributes != null) xnode.Attributes.Append(xattr);
                if (xmlConfig.DocumentElement != null) xmlConfig.DocumentElement.AppendChild(xnode);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: Profiles Path: Атрибут не установлен.", Log.LogType.Error);
                throw;
            }

            xnode = xmlConfig.CreateElement("TimeoutFiles");
            xattr = xmlConfig.CreateAttribute("arg");
            // The integer is written in decimal, so it reads back through Int32.Parse in Load.
            xattr.Value = TimeoutFiles.ToString();
            try
            {
                if (xnode.Attributes != null) xnode.Attributes.Append(xattr);
                if (xmlConfig.DocumentElement != null) xmlConfig.DocumentElement.AppendChild(xnode);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: Timeout Files: Атрибут не установлен.", Log.LogType.Error);
                throw;
            }

            xnode = xmlConfig.CreateElement("Tmp");
            xattr = xmlConfig.CreateAttribute("arg");
            xattr.Value = TempDir;
            try
            {
                if (xnode.Attributes != null) xnode.Attributes.Append(xattr);
                if (xmlConfig.DocumentElement != null) xmlConfig.DocumentElement.AppendChild(xnode);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: Tmp: Атрибут не установлен.", Log.LogType.Error);
                throw;
            }

            xnode = xmlConfig.CreateElement("Fone");
            xattr = xmlConfig.CreateAttribute("arg");
            xattr.Value = FoneStart.ToString();
            try
            {
                if (xnode.Attributes != null) xnode.Attributes.Append(xattr);
                if (xmlConfig.DocumentElement != null) xmlConfig.DocumentElement.AppendChild(xnode);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: Tmp: Атрибут не установлен.", Log.LogType.Error);
                throw;
            }

            try
            {
                // The file is overwritten. Any failure, such as a missing directory or denied
                // access, is logged with its message and rethrown.
                xmlConfig.Save(filename);
            }
            catch (Exception ex)
            {
                Log.WriteLog(String.Format("ml document. Exception: сохранение файла {0} не возможно. {1}", filename, ex.Message), Log.LogType.Error);
                throw;
            }
        }
    }
}
