/*
 * Keeps one client record, a numeric id and a name, and moves it to and from an XML file in the
 * working directory. Save builds a fresh document with a SysConfig root holding one Client
 * element, whose id and name attributes carry the two fields, and writes it over the file. Load
 * reads the file back and copies the attributes of each Client child of the root into the fields.
 * A missing or unreadable file in Load only logs a warning and keeps the current values, while
 * errors in Save are logged as critical and rethrown.
 */
using System.Xml;
using ModuleClient.Core;

namespace ModuleClient.Client
{
    /// <summary>
    /// The fields are public and hold id 0 and the default name until Load finds a Client element.
    /// </summary>
    public class Client
    {
        /// <summary>
        /// Константа имени файла описания клиента.
        /// </summary>
        private const string MyClietFilename = "MyClient.xml";

        /// <summary>
        /// Идентификатор клиента.
        /// </summary>
        public uint Id;

        /// <summary>
        /// Имя клиента.
        /// </summary>
        public string Name = "Forrest Gump";

        /// <summary>
        /// Сохранение данных о клиенте.
        /// </summary>
        public void Save()
        {
            if (string.IsNullOrEmpty(MyClietFilename))
            {
                Log.WriteLog("Не правильный файл конфига.", (int)Log.MessageType.Critical);
                return;
            }
            // A new document is built on each call, so Save replaces the whole file and drops any
            // other content it held.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<SysConfig></SysConfig>");
            XmlNode clientNode = doc.CreateElement("Client");
            XmlAttribute atIdClient = doc.CreateAttribute("id");
            // uint.ToString gives plain digits, which uint.Parse in Load reads back.
            atIdClient.Value = Id.ToString();
            XmlAttribute atName = doc.CreateAttribute("name");
            atName.Value = Name;
            try
            {
                if (clientNode.Attributes != null)
                {
                    clientNode.Attributes.Append(atIdClient);
                    clientNode.Attributes.Append(atName);
                }
                if (doc.DocumentElement != null)
                {
                    doc.DocumentElement.AppendChild(clientNode);
                }
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: Maindir: Атрибут не установлен.", (int)Log.MessageType.Critical);
                throw;
            }

            try
            {
                doc.Save(MyClietFilename);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: сохранение файла не возможно.", (int)Log.MessageType.Critical);
                throw;
            }
        }

        /// <summary>
        /// Загрузка данных о клиенте.
        /// </summary>
        public void Load()
        {
            if (string.IsNullOrEmpty(MyClietFilename))
            {
                Log.WriteLog("Не правильный файл конфига.", (int)Log.MessageType.Critical);
                return;
            }

            XmlDocument doc = new XmlDocument();
            // With a null resolver the loader does not fetch external resources such as DTDs named
            // in the file.
            doc.XmlResolver = null;
            try
            {
                doc.Load(MyClietFilename);
            }
            catch
            {
                // A missing file is treated as a normal case: only a warning is logged and the
                // fields keep their values.
                Log.WriteLog("Xml document. Exception. Ошибка загрузки файла: MyClient.xml", (int)Log.MessageType.Warning);
                return;
            }

            if (doc.DocumentElement != null)
            {
                XmlNodeList xmlNodeList = doc.DocumentElement.ChildNodes;
                // Each Client element overwrites the fields in turn, so with several of them the
                // last readable one wins.
                foreach (XmlNode xmlNode in xmlNodeList)
                {
                    try
                    {
                        if (xmlNode.Name == "Client")
                        {
                            if (xmlNode.Attributes != null)
                            {
                                // A missing attribute makes the indexer return null and the .Value
                                // access throw, and a non-numeric or negative id makes uint.Parse
                                // throw. Id is assigned before Name is read, so an element with a
                                // good id but no name leaves the new Id beside the old Name.
                                Id = uint.Parse(xmlNode.Attributes["id"].Value);
                                Name = xmlNode.Attributes["name"].Value;
                            }
                        }
                    }
                    catch
                    {
                        Log.WriteLog("Xml document. Exception: " + xmlNode.Name + ": Атрибут не найден.", (int)Log.MessageType.Warning);
                        // Returning here also skips every later child of the root.
                        return;
                    }
                }
            }
        }
    }
}
