/*
 * Holds one update profile: name, description, auto-update flag, last update time, a period that
 * yields the next update date, and a list of masks naming directories and file patterns to check.
 * It is stored as XML in the configured profiles folder. Load fills the fields from a Profile
 * document holding one ProfileInfo element and Block elements with Mask children, and Save writes
 * the same shape back. The file name comes from the constructor, or from the Name setter as name
 * plus .xml. Status starts at 0 and becomes 1 only after Load reads a file.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using ModuleClient.Core;
using ModuleClient.Period;

namespace ModuleClient.Profile
{
    /// <summary>
    /// Класс профиля (сервера обновления).
    /// </summary>
    public class Profile
    {
        /// <summary>
        /// Not part of the XML that Load and Save handle, so it lives only in memory.
        /// </summary>
        public int Id;

        /// <summary>
        /// Like Id, left out of the profile file.
        /// </summary>
        public string Hash;

        /// <summary>
        /// Автоматически обновляет файлы (без подтверждения клиента).
        /// </summary>
        public bool AutoUpdate { get { return _autoUpdate; } set { _autoUpdate = value; } }
        /// <summary>
        /// Shared by the AutoUpdate property and the Get/SetAutoUpdate pair; Load sets it from the
        /// autoUpdate attribute.
        /// </summary>
        private bool _autoUpdate;

        /// <summary>
        /// Дата последнего обновления.
        /// </summary>
        public DateTime LastUpdateTime { get { return _lastUpdateTime; } set { _lastUpdateTime = value; } }
        /// <summary>
        /// Passed as lastDate by GetNextDate; Save writes it with DateTime.ToString and Load reads
        /// it with DateTime.Parse, both in the current culture's format.
        /// </summary>
        private DateTime _lastUpdateTime;

        /// <summary>
        /// Имя файла профиля.
        /// </summary>
        private string _filename = "testo.xml";

        /// <summary>
        /// Имя профиля.
        /// </summary>
        public string Name { get { return _name; } set { _name = value; _filename = _name + ".xml"; } }
        /// <summary>
        /// Setting Name also sets the file name, e.g. Name = "Main" gives Main.xml; SetName and
        /// Load assign this field directly and leave the file name as it was.
        /// </summary>
        private string _name;

        /// <summary>
        /// Описание профиля.
        /// </summary>
        public string Description { get {return _description; } set { _description = value; } }
        private string _description;

        /// <summary>
        /// Период обновления.
        /// </summary>
        private Period.Period _period = new Period.Period();

        /// <summary>
        /// Список масок для проверки обновлений.
        /// </summary>
        private readonly List<Mask> _maskCollection = new List<Mask>();

        /// <summary>
        /// Статус обновления.
        /// 0 - отключено; 1 - активно.
        /// </summary>
        public int Status { get { return _status; } }
        /// <summary>
        /// Written only by the constructor (0) and by a completed Load (1); there is no setter.
        /// </summary>
        private int _status;

        /// <summary>
        /// Установленная система.
        /// </summary>
        private readonly ModuleClient.Core.System _system;

        /// <summary>
        /// Конструктор класса.
        /// </summary>
        /// <param name="system">Ссылка на UpdateSystem.</param>
        /// <param name="filename">Имя файла описание профиля.</param>
        public Profile(ModuleClient.Core.System system, string filename = null)
        {
            // Kept for the config, whose ProfilesPath Load and Save use, and for the network part
            // UpdateNow calls.
            _system = system;
            // Without a file name the field keeps its initializer until Name is set.
            if (filename != null)
                _filename = filename;
            _status = 0;
        }

        #region Get
        /// <summary>
        /// Возвращает указатель на UpdateSystem.
        /// </summary>
        /// <returns>
        /// Указатель на UpdateSystem.
        /// </returns>
        public ModuleClient.Core.System GetSystem()
        {
            return _system;
        }

        /// <summary>
        /// Возвращает имя файла описания потока.
        /// </summary>
        /// <returns>
        /// Имя файла описания потока.
        /// </returns>
        public string GetFilename()
        {
            return _filename;
        }

        /// <summary>
        /// Возвращает признак запускать ли автоматическое обновление.
        /// </summary>
        /// <returns>
        /// True - запускать; false - не запускать.
        /// </returns>
        public bool GetAutoUpdate()
        {
            return _autoUpdate;
        }

        /// <summary>
        /// Получить последнее время обновлениия.
        /// </summary>
        /// <returns>
        /// DateTime - последнее обновление.
        /// </returns>
        public DateTime GetLastUpdate()
        {
            return _lastUpdateTime;
        }

        /// <summary>
        /// Возвращает имя потока.
        /// </summary>
        /// <returns>
        /// Имя потока.
        /// </returns>
        public string GetName()
        {
            return _name;
        }

        /// <summary>
        /// Возвращает описание потока.
        /// </summary>
        /// <returns>
        /// Описание потока.
        /// </returns>
        public string GetDescription()
        {
            return _description;
        }

        /// <summary>
        /// Получить период обновления.
        /// </summary>
        /// <returns> Период обновления. </returns>
        public Period.Period GetPeriod()
        {
            return _period;
        }

        /// <summary>
        /// Возвращает список масок.
        /// </summary>
        /// <returns>
        /// Список масок.
        /// </returns>
        public List<Mask> GetMaskCollection()
        {
            // Returns the live list, so a caller's changes affect what Save writes and what
            // GetMask finds.
            return _maskCollection;
        }
        #endregion

        /// <summary>
        /// Получить дату следующего обновления.
        /// </summary>
        /// <returns> Дата.</returns>
        public DateTime GetNextDate()
        {
            // The result depends only on what the period makes of the stored last update time and
            // the current time.
            return _period.GetNextDate(_lastUpdateTime, DateTime.Now);
        }

        /// <summary>
        /// Получить текущий статус обновления.
        /// </summary>
        /// <returns>
        /// Текущий статус обновления.
        /// </returns>
        public int GetStatus()
        {
            return _status;
        }

        #region Set
        /// <summary>
        /// Установить признак запускать ли автоматичекое обновление.
        /// </summary>
        /// <param name="autoUpdate">True - запускать; false - не запускать</param>
        public void SetAutoUpdate(bool autoUpdate)
        {
            _autoUpdate = autoUpdate;
        }

        /// <summary>
        /// Установить дату последнего обновления.
        /// </summary>
        /// <param name="lastUpdateTime">Даты последнего обновления.</param>
        public void SetDateTime(DateTime lastUpdateTime)
        {
            _lastUpdateTime = lastUpdateTime;
        }

        /// <summary>
        /// Установить имя профиля.
        /// </summary>
        /// <param name="name">Имя профиля.</param>
        public void SetName(string name)
        {
            // Unlike the Name setter, this leaves the file name unchanged, so Save() still writes
            // to the old file.
            _name = name;
        }

        /// <summary>
        /// Усатновить описание профиля.
        /// </summary>
        /// <param name="description">Описание профиля.</param>
        public void SetDescription(string description)
        {
            _description = description;
        }

        /// <summary>
        /// Установить период обновления.
        /// </summary>
        /// <param name="period"></param>
        public void SetPeriod(Period.Period period)
        {
            _period = period;
        }

        /// <summary>
        /// Сохранение списка масок.
        /// </summary>
        /// <param name="maskCollection">Список масок.</param>
        public void SetMaskCollection(List<Mask> maskCollection)
        {
            // The elements are copied into the profile's own list, so later edits to the caller's
            // list do not reach it; the Mask objects themselves are shared.
            _maskCollection.Clear();
            _maskCollection.AddRange(maskCollection);
        }
        #endregion

        /// <summary>
        /// Получить объект маску по пути и имени файляю
        /// </summary>
        /// <param name="path">Путь к файлу.</param>
        /// <param name="filename">Имя файла.</param>
        /// <returns>Маска.</returns>
        public Mask GetMask(string path, string filename)
        {
            // Masks are checked in list order and the first match wins. The directory must be
            // exactly equal as a string, then a pattern must equal the file name or be the literal
            // *.*; other wildcards such as *.dll are not expanded here. E.g. a mask for C:\A
            // holding "a.txt" and "*.*" matches every file name asked for in C:\A.
            foreach (Mask mask in _maskCollection)
            {
                if (mask.Directory == path)
                {
                    foreach (string s in mask.MaskCollection)
                    {
                        if (s == filename)
                        {
                            return mask;
                        }
                        if (s == "*.*")
                        {
                            return mask;
                        }
                    }
                }
            }
            // Reached when no mask has this directory or none of its patterns fits.
            return null;
        }

        /// <summary>
        /// Создать новую маску.
        /// </summary>
        /// <param name="dir"> Путь к директории.</param>
        /// <param name="mask"> Список масок в данной директории.</param>
        /// <param name="outDirectory"> Папка куда следует сохранять обновление.</param>
        /// <returns>Маска.</returns>
        public Mask CreateMask(string dir, List<string> mask, string outDirectory)
        {
            // Appended without merging, so two calls for one directory give two masks and two
            // Block elements on Save.
            Mask m = new Mask { Directory = dir};
            m.MaskCollection.AddRange(mask);
            m.OutDirectory = outDirectory;
            AddMask(m);
            return m;
        }

        /// <summary>
        /// Дабавить маску.
        /// </summary>
        /// <param name="mask">Маску следует добавить.</param>
        public void AddMask(Mask mask)
        {
            _maskCollection.Add(mask);
        }
        
        #region xml
        /// <summary>
        /// Загрузить файл описания потока обновления.
        /// </summary>
        public void Load()
        {
            // The file name comes from the constructor or the Name setter and is looked up in the
            // configured profiles folder.
            Load(_filename);
        }

        /// <summary>
        /// Загружает файл описани потока обновления.
        /// </summary>
        /// <param name="filename">Имя файла описани потока обновления в данной POST.</param>
        public void Load(string filename)
        {
            // An empty name here is thrown to the caller after logging, as is a failure to load
            // the file below.
            if (string.IsNullOrEmpty(filename))
            {
                Log.WriteLog("Load profile: неверное имя файла.", (int)Log.MessageType.Mandatory);
                throw new Exception();
            }
            XmlDocument doc = new XmlDocument();
            // With a null resolver, external DTDs or entities named in the file are not fetched.
            doc.XmlResolver = null;
            try
            {
                doc.Load(_system.GetConfig().ProfilesPath+"\\"+filename);
            }
            catch (Exception e)
            {
                Log.WriteLog("Xml document. Exception. Ошибка загрузки файла: " + filename + ": " + e.Message, (int)Log.MessageType.Mandatory);
                throw;
            }

            // Masks are cleared only after the file has loaded, so a failed load keeps the old
            // masks; the other fields change only if a ProfileInfo element is read.
            _maskCollection.Clear();
            if (doc.DocumentElement != null)
            {
                XmlNodeList xmlNodeList = doc.DocumentElement.ChildNodes;
                foreach (XmlNode xmlNode in xmlNodeList)
                {
                    // Children are matched by element name, and elements with other names are
                    // skipped.
                    if (xmlNode.Name == "Block") // Маска
                    {
                        String directory = null, outDirectory = null;
                        try
                        { 
                            // A missing attribute makes the indexer return null and .Value throw;
                            // the catch logs it and directory stays null.
                            if (xmlNode.Attributes != null) 
                                directory = xmlNode.Attributes["directory"].Value;
                        }
                        catch 
                        {
                            Log.WriteLog("Xml document. Exception: " + xmlNode.Name + ": Атрибут <directory> не найден.", (int)Log.MessageType.Warning);
                        }

                        try
                        {
                            // outDirectory may be absent, and the mask then gets a null
                            // OutDirectory.
                            if (xmlNode.Attributes != null)
                                outDirectory = xmlNode.Attributes["outDirectory"].Value;
                        }
                        catch
                        {
                            Log.WriteLog("Xml document. Exception: " + xmlNode.Name + ": Атрибут <outDirectory> не найден.", (int)Log.MessageType.Warning);
                        }

                        // A Block without a directory is dropped together with its Mask children.
                        if (directory != null)
                        {
                            Mask mask = new Mask { Directory = directory, OutDirectory = outDirectory};
                            XmlNodeList xmlMaskNodeList = xmlNode.ChildNodes;
                            foreach (XmlNode maskNode in xmlMaskNodeList)
                            {
                                // Only Mask children add patterns; one without text is logged and
                                // skipped, and a Block with no usable Mask still yields a mask
                                // with an empty pattern list.
                                if (maskNode.Name != "Mask")
                                {
                                    continue;
                                }
                                try
                                {
                                    if (maskNode.Attributes != null)
                                    {
                                        string maskText = maskNode.Attributes["text"].Value;
                                        mask.MaskCollection.Add(maskText);
                                    }

                                }
                                catch
                                {
                                    Log.WriteLog("Xml document. Exception: " + maskNode.Name + ": Атрибут <text> не найден.", (int)Log.MessageType.Warning);
                                }
                            }
                            // Masks are added in file order, which is the order GetMask searches.
                            _maskCollection.Add(mask);
                        }
                    }
                    else if (xmlNode.Name == "Client") { try { XmlAttributeCollection attributes = xmlNode.Attributes; } catch { ModuleClient.Core.Log.WriteLog("Xml document. Exception: "+ xmlNode.Name + ": Атрибут <id> не найден.", (int)Log.MessageType.Warning);} }
                    else if (xmlNode.Name == "ProfileInfo")
                    {
                        // All five attributes are read in one try, so the first missing or
                        // unparsable one stops the rest: e.g. a bad lastUpdateTime leaves
                        // autoUpdate already set but name, description and period as before.
                        try
                        {
                            if (xmlNode.Attributes != null)
                            {
                                _autoUpdate = bool.Parse(xmlNode.Attributes["autoUpdate"].Value);
                                _lastUpdateTime = DateTime.Parse(xmlNode.Attributes["lastUpdateTime"].Value);
                                // Assigned to the field, not to the Name property, so loading does
                                // not change the file name.
                                _name = xmlNode.Attributes["name"].Value;
                                _description = xmlNode.Attributes["description"].Value;
                                _period.Parse(xmlNode.Attributes["period"].Value);
                            }
                        }
                        catch
                        {
                            Log.WriteLog("Xml document. Exception: " + xmlNode.Name + ": Атрибут не найден.", (int)Log.MessageType.Warning);
                        }
                    }
                }
            }
            // Reached for any file that loads as XML, even one with no ProfileInfo or Block.
            _status = 1;
        }

        /// <summary>
        /// Сохранение файла описания потока обновления.
        /// </summary>
        /// <param name="filename">Имя файла описания потока обновления.</param>
        public void Save(string filename)
        {
            // As in Load, an empty name throws after logging.
            if (string.IsNullOrEmpty(filename))
            {
                Log.WriteLog("Save profile: неверное имя файла.", (int)Log.MessageType.Warning);
                throw new Exception();
            }

            XmlDocument doc = new XmlDocument();
            // A fresh document each time, so the file is rewritten in full from the current state.
            doc.LoadXml("<Profile></Profile>");

            XmlNode opNode = doc.CreateElement("ProfileInfo");
            XmlAttribute atAutoUpdate = doc.CreateAttribute("autoUpdate");
            atAutoUpdate.Value = _autoUpdate.ToString();

            XmlAttribute atLastTime = doc.CreateAttribute("lastUpdateTime");
            // The default format has no fractions of a second, so a reloaded time can be slightly
            // earlier than the one saved.
            atLastTime.Value = _lastUpdateTime.ToString();

            XmlAttribute atName = doc.CreateAttribute("name");
            atName.Value = _name;

            XmlAttribute atDescription = doc.CreateAttribute("description");
            atDescription.Value = _description;

            XmlAttribute atPeriod = doc.CreateAttribute("period");
            // The period's own string form, which Load hands back to the period's Parse.
            atPeriod.Value = _period.ToString();

            try
            {
                if (opNode.Attributes != null)
                {
                    opNode.Attributes.Append(atAutoUpdate);
                    opNode.Attributes.Append(atLastTime);
                    opNode.Attributes.Append(atName);
                    opNode.Attributes.Append(atDescription);
                    opNode.Attributes.Append(atPeriod);
                }
            }
            catch
            {
                Log.WriteLog("Save profile:" + _name + ". Ошибка типа атрибута.", (int)Log.MessageType.Warning);
                throw;
            }

            try
            {
                if (doc.DocumentElement != null)
                    doc.DocumentElement.AppendChild(opNode);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: Save profile:" + _name + ". Элемент не создан.", (int)Log.MessageType.Warning);
                throw;
            }

            // One Block per mask in list order, each with one Mask child per pattern, the shape
            // Load reads.
            foreach (Mask mask in _maskCollection)
            {
                XmlNode blockNode = doc.CreateElement("Block");
                XmlAttribute atDirectory = doc.CreateAttribute("directory");
                atDirectory.Value = mask.Directory;
                XmlAttribute atOutDirectory = doc.CreateAttribute("outDirectory");
                atOutDirectory.Value = mask.OutDirectory;
                try
                {
                    if (blockNode.Attributes != null)
                    {
                        blockNode.Attributes.Append(atDirectory);
                        blockNode.Attributes.Append(atOutDirectory);
                    }
                }
                catch
                {
                    // Errors inside a mask are only logged, so one bad mask does not stop the file
                    // from being written.
                    Log.WriteLog("Save profile:" + _name + ". Ошибка типа атрибута.", (int)Log.MessageType.Warning);
                }

                foreach (string textMask in mask.MaskCollection)
                {
                    XmlNode maskNode = doc.CreateElement("Mask");
                    XmlAttribute atText = doc.CreateAttribute("text");
                    atText.Value = textMask;
                    try
                    {
                        if (maskNode.Attributes != null)
                            maskNode.Attributes.Append(atText);
                    }
                    catch
                    {
                        Log.WriteLog("Save profile: Mask " + _name + ". Ошибка типа атрибута.", (int)Log.MessageType.Warning);
                    }

                    try
                    {
                        blockNode.AppendChild(maskNode);
                    }
                    catch
                    {
                        Log.WriteLog("Save profile: Mask: " + _name + ". Ошибка сохранения маски.", (int)Log.MessageType.Warning);
                    }
                }
                try
                {
                    if (doc.DocumentElement != null)
                        doc.DocumentElement.AppendChild(blockNode);
                }
                catch
                {
                    Log.WriteLog("Save profile:" + _name + ". Ошибка сохранения блока маски.", (int)Log.MessageType.Warning);
                }
            }

            if (System.IO.Directory.Exists(_system.GetConfig().ProfilesPath))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(_system.GetConfig().ProfilesPath);
                }
                catch (Exception e)
                {
                    Log.WriteLog(string.Format("Save profile: Не возможно создать путь: {0} : {1}", _system.GetConfig().ProfilesPath, e.Message), (int)Log.MessageType.Critical);
                    throw;
                }
            }

            // Creates the profiles folder when it is missing, before doc.Save writes into it.
            if (!System.IO.Directory.Exists(_system.GetConfig().ProfilesPath))
            { // if it doesn't exist, create
                try
                {
                    System.IO.Directory.CreateDirectory(_system.GetConfig().ProfilesPath);
                }
                catch (Exception e)
                {
                    Log.WriteLog("Xml document. Exception: Save profile: " + _name + " . Cохранение файла не возможно. " + e.Message, (int)Log.MessageType.Critical);
                    throw;
                }
            }
            try
            {
                // Overwrites any existing file of that name.
                doc.Save(_system.GetConfig().ProfilesPath + "\\" + filename);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: Save profile:" + _name + ". Cохранение файла не возможно.", (int)Log.MessageType.Critical);
                throw;
            }
        }

        /// <summary>
        /// Сохранить файл описанияа потока обновления.
        /// </summary>
        public void Save()
        {
            // Writes to the file the profile was built with or named after.
            Save(_filename);
        }
        #endregion

        /// <summary>
        /// Запустить обновление прямо сейчас
        /// </summary>
        public void UpdateNow()
        {
            // Runs an update for this profile alone, passed as a one-item list to the system's
            // network part.
            _system.GetNetWork().UpdateNow(new List<Profile> { this });
        }
    }
}
