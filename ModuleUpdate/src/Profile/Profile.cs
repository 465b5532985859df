/*
 * Represents one update profile: mask blocks mapping a source directory to an output directory
 * with file patterns, an attached client list, a schedule and some flags. It is kept as an XML
 * file under the configured profiles path, with a companion .log statistics file and a generated
 * .scn script. Load fills the collections and info from the XML, loads statistics, hashes the file
 * and marks the profile Sync. IsReady asks the Period whether the schedule is due. Update
 * regenerates and saves the script, pushes the profile to synchronized clients, records the update
 * time, saves XML and statistics, and rehashes. Status is an int from Status_: Unstable after
 * construction, Prepare while Update runs, Sync after success, Ready after a failed Update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ModuleUpdate.Client;
using ModuleUpdate.Core;

namespace ModuleUpdate.Profile
{ 
    public class Profile
    {
        public int           Id;
        /// <summary>
        /// Hash of the profile file on disk, set by Load and by Update from the saved file.
        /// </summary>
        public string        Hash;

        private bool         _autoUpdate;
        private bool         _readOnly;
        private bool         _baseProfile;
        private DateTime     _lastUpdateTime;
        private string _name;
        private string _description;
        /// <summary>
        /// Default file name, replaced by the constructor argument or by the Name setter.
        /// </summary>
        private string _filename = "testo.xml";

        /// <summary>
        /// Starts as a Period holding PeriodNone until Load parses the stored period or SetPeriod
        /// replaces it.
        /// </summary>
        private Period.Period _period = new Period.Period();

        private readonly List<Mask> _maskCollection = new List<Mask>();
        private readonly ClientList _clientCollection;
        private readonly FileScript _fileScript;
        private int _status;
        private readonly Statistic _statistic = new Statistic();
        /// <summary>
        /// Set when the client list is emptied through DelClient or ClearClient, and cleared by any
        /// add. It is saved and loaded as the notclient attribute.
        /// </summary>
        private bool _nullClients;
        private readonly Core.System _system;

        public bool AutoUpdate { get { return _autoUpdate; } set { _autoUpdate = value; } }
        public bool ReadOnly { get { return _readOnly; } set { _readOnly = value; } }
        public bool BaseProfile { get { return _baseProfile; } set { _baseProfile = value; } }
        public DateTime LastUpdateTime { get { return _lastUpdateTime; } set { _lastUpdateTime = value; } }
        /// <summary>
        /// Setting Name also renames the backing file to the name plus .xml, whereas SetName
        /// changes only the name. Only this setter makes Save and Load use a different file.
        /// </summary>
        public string Name { get { return _name; } set { _name = value; _filename = _name + ".xml"; } }
        public string Description { get { return _description; } set { _description = value; } }
        public int    Status       { get { return _status;         } }
        public Statistic Stats     { get { return _statistic;      } }
        public bool NullClients { get { return _nullClients; } }

        /// <summary>
        /// The FileScript receives this profile while it is still being built, after the system,
        /// client list and file name are set. Status starts Unstable until Load or Update succeeds.
        /// </summary>
        public Profile(Core.System system, string filename = null)
        {
            _system = system;
            _clientCollection = new ClientList(_system);
            if (filename != null)
                _filename = filename;

            _fileScript = new FileScript(this);
            _status = Status_.Unstable;
            _nullClients = false;
        }

        public Core.System GetSystem()
        {
            return _system;
        }

        public FileScript GetFileScript()
        {
            return _fileScript;
        }

        public string GetFilename()
        {
            return _filename;
        }

        public bool GetAutoUpdate()
        {
            return _autoUpdate;
        }

        public DateTime GetLastUpdate()
        {
            return _lastUpdateTime;
        }

        public string GetName()
        {
            return _name;
        }

        public string GetDescription()
        {
            return _description;
        }

        public Period.Period GetPeriod()
        {
            return _period;
        }

        public List<Mask> GetMaskCollection()
        {
            return _maskCollection;
        }

        public ClientList GetClientCollection()
        {
            return _clientCollection;
        }

        /// <summary>
        /// Evaluates the schedule from the last update time against the current clock.
        /// </summary>
        public DateTime GetNextDate()
        {
            return _period.GetNextDate(_lastUpdateTime, DateTime.Now);
        }

        public int GetStatus()
        {
            return _status;
        }

        public void SetAutoUpdate(bool autoUpdate)
        {
            _autoUpdate = autoUpdate;
        }

        public void SetDateTime(DateTime lastUpdateTime)
        {
            _lastUpdateTime = lastUpdateTime;
        }

        public void SetName(string name)
        {
            _name = name;
        }

        public void SetDescription(string description)
        {
            _description = description;
        }

        /// <summary>
        /// Replaces the schedule object itself; IsReady treats a null period as never ready.
        /// </summary>
        public void SetPeriod(Period.Period period)
        {
            _period = period;
        }

        /// <summary>
        /// The list is cleared before copying. If AddRange fails, for example on a null argument,
        /// the error is logged and rethrown and the profile is left with no masks. With isCheck,
        /// blocks sharing both directories are merged afterwards.
        /// </summary>
        public void SetMaskCollection(List<Mask> maskCollection, bool isCheck=false)
        {
            _maskCollection.Clear();
            try
            {
                _maskCollection.AddRange(maskCollection);
            }
            catch (Exception e)
            {
                Log.WriteLog(string.Format("Set mask: {0}.", e.Message));
                throw;
            }
            if (isCheck)
                SetClearDouble();
        }

        /// <summary>
        /// For each block in turn, every other block with the same Directory and OutDirectory gives
        /// its patterns to the current block and is removed. Removal waits until the inner loop
        /// ends, so the list is not changed while it is being enumerated. Patterns are appended
        /// without removing repeats. Example: blocks (src, out, *.txt) and (src, out, *.dll) become
        /// one block with both patterns.
        /// </summary>
        public void SetClearDouble()
        {
            for (int i = 0 ; i < _maskCollection.Count; i++)
            {
                var maskNew = _maskCollection[i];
                var removeMask = new List<Mask>();
                foreach (var mask in _maskCollection)
                {
                    if (maskNew != mask && maskNew.Directory == mask.Directory && maskNew.OutDirectory == mask.OutDirectory)
                    {
                        foreach (var maskMask in mask.MaskCollection)
                            maskNew.MaskCollection.Add(maskMask);
                        removeMask.Add(mask);
                    }
                }

                foreach (var mask in removeMask)
                    _maskCollection.Remove(mask);
            }
        }

        private Mask GetTopMask(Mask maskNew)
        {
            foreach (var maskMask in _maskCollection)
            {
                if(maskNew.OutDirectory.IndexOf(maskMask.OutDirectory)!=-1 && maskNew.Directory.IndexOf(maskMask.Directory)!=-1)
                    foreach (var mascM in maskMask.MaskCollection)
                    {
                        if (mascM.IndexOf('*') != -1)
                        {
                            if (mascM == "*.*")
                                return maskMask;

                            var check = true;
                            foreach (var mascM1 in maskNew.MaskCollection)
                            {
                                if (mascM == mascM1)
                                    check = false;
                            }
                            if (check)
                                return maskMask;
                        }
                    }
            }

            return null;
        }

        /// <summary>
        /// Returns the first block whose Directory equals path exactly and whose pattern list holds
        /// either filename itself or the catch-all *.*. Other wildcard patterns such as *.txt only
        /// match a filename equal to that exact text. Returns null when no block qualifies.
        /// </summary>
        public Mask GetMask(string path, string filename)
        {
            foreach (var mask in _maskCollection)
            {
                if (mask.Directory == path)
                {
                    foreach (var maskMask in mask.MaskCollection)
                    {
                        if (maskMask == filename)
                            return mask;

                        if (maskMask == "*.*")
                            return mask;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a block from the directory, the given pattern strings and the output directory.
        /// It is appended without checking for an existing block on the same directories.
        /// </summary>
        public Mask CreateMask(string dir, List<string> mask ,string outDirectory)
        {
            var localMask = new Mask { Directory = dir };
            localMask.MaskCollection.AddRange(mask);
            localMask.OutDirectory = outDirectory;
            
            AddMask(localMask);

            return localMask;
        }

        public void AddMask(Mask mask)
        {
            _maskCollection.Add(mask);
        }

        /// <summary>
        /// Clears the no-clients flag even when Push reports that the client was not added.
        /// </summary>
        public bool AddClient(Client.Client client)
        {
            _nullClients = false;
            return _clientCollection.Push(client);
        }

        /// <summary>
        /// Empties the client list through the list returned by Collection, then pushes each entry,
        /// ignoring Push's result.
        /// </summary>
        public void SetClientCollection(List<Client.Client> clientCollection)
        {
            _clientCollection.Collection().Clear();
            foreach (var client in clientCollection)
            {
                _clientCollection.Push(client);
            }
            _nullClients = false;
        }

        /// <summary>
        /// Removing the last client sets the no-clients flag that Save writes out.
        /// </summary>
        public void DelClient(Client.Client client)
        {
            _clientCollection.Remove(client);
            if (_clientCollection.Size() == 0)
                _nullClients = true;
        }

        public void DelClient(uint id)
        {
            _clientCollection.Remove(id);
            if (_clientCollection.Size() == 0)
                _nullClients = true;
        }

        public void ClearClient()
        {
            _clientCollection.Collection().Clear();
            _nullClients = true;
        }

        public void Load()
        {
            Load(_filename);
        }

        /// <summary>
        /// A null or empty name is logged and a plain Exception is thrown; any XmlDocument load
        /// error is logged and rethrown. Parsed blocks and clients are added to the current
        /// collections, which are not cleared first. Each child of the root is handled by its
        /// element name, and other names are skipped.
        /// </summary>
        public void Load(string filename)
        {
            if (String.IsNullOrEmpty(filename))
            {
                Log.WriteLog("Load profile: неверное имя файла.");
                throw new Exception();
            }
            var doc = new XmlDocument();

            try
            {
                doc.Load(_system.GetConfig().ProfilesPath + "\\" + filename);
            }
            catch (Exception e)
            {
                Log.WriteLog(string.Format("Xml document. Exception. Ошибка загрузки файла: {0}: {1}", filename, e.Message));
                throw;
            }

            if (doc.DocumentElement != null)
            {
                var nodes = doc.DocumentElement.ChildNodes;
                foreach (XmlNode node in nodes)
                {
                    if (node.Name == "Block")
                    {
                        string dir = null;
                        string outDir=null;
                        // A missing attribute indexes to null and reading its Value throws, which
                        // is caught and logged. Only a missing directory drops the block; a
                        // missing outDirectory leaves it null.
                        try
                        {
                            if (node.Attributes != null)
                                dir = node.Attributes["directory"].Value;
                        }
                        catch
                        {
                            Log.WriteLog("Xml document. Exception: " + node.Name + ": Атрибут <directory> не найден.", Log.LogWarning);
                        }
                        try
                        {
                            if (node.Attributes != null)
                                outDir = node.Attributes["outDirectory"].Value;
                        }
                        catch
                        {
                            Log.WriteLog("Xml document. Exception: " + node.Name + ": Атрибут <outDirectory> не найден.", Log.LogWarning);
                        }

                        if (dir != null)
                        {
                            var currentMask = new Mask {Directory = dir, OutDirectory = outDir};
                            var childNodes = node.ChildNodes;

                            foreach (XmlNode childNode in childNodes)
                            {
                                if (childNode.Name == "Mask")
                                {
                                    // A Mask child without a text attribute is logged and skipped,
                                    // and the block is still added with the remaining patterns.
                                    try
                                    {
                                        if (childNode.Attributes != null)
                                        {
                                            var maskValue = childNode.Attributes["text"].Value;
                                            currentMask.MaskCollection.Add(maskValue);
                                        }
                                    }
                                    catch
                                    {
                                        Log.WriteLog("Xml document. Exception: " + childNode.Name + ": Атрибут <text> не найден.", Log.LogWarning);
                                    }
                                }
                            }
                            _maskCollection.Add(currentMask);
                        }
                    }
                    if (node.Name == "Client")
                    {
                        try
                        {
                            if (node.Attributes != null)
                            {
                                // The id must parse as an unsigned integer and name a client the
                                // system knows; otherwise the entry is logged and skipped.
                                var id = uint.Parse(node.Attributes["id"].Value);
                                var client = _system.GetClient(id);
                                if (client != null)
                                {
                                    _clientCollection.Push(client);
                                }
                                else
                                    Log.WriteLog("Load Profile: Неверный клиент. ID: " + id + " не найден.", Log.LogWarning);
                            }
                        }
                        catch
                        {
                            Log.WriteLog("Xml document. Exception: " + node.Name + ": Атрибут <id> не найден.", Log.LogWarning);
                        }
                    }
                    if (node.Name == "ProfileInfo")
                    {
                        try
                        {
                            // All required attributes are read in one try block in this order. The
                            // first missing or malformed one stops the rest and leaves earlier
                            // fields already overwritten. readOnly and baseProfile are optional
                            // and default to false. The period string goes through Period.Parse,
                            // which picks the schedule kind from its first character.
                            if (node.Attributes != null)
                            {
                                _autoUpdate = bool.Parse(node.Attributes["autoUpdate"].Value);
                                _lastUpdateTime = DateTime.Parse(node.Attributes["lastUpdateTime"].Value);
                                _name = node.Attributes["name"].Value;
                                _description = node.Attributes["description"].Value;
                                _period.Parse(node.Attributes["period"].Value);

                                var readOnly = node.Attributes["readOnly"];

                                if (readOnly != null)
                                    _readOnly = bool.Parse(readOnly.Value);
                                else
                                    _readOnly = false;

                                var baseProfile = node.Attributes["baseProfile"];

                                if (baseProfile != null)
                                    _baseProfile = bool.Parse(baseProfile.Value);
                                else
                                    _baseProfile = false;

                            }
                        }
                        catch
                        {
                            Log.WriteLog("Xml document. Exception: " + node.Name + ": Атрибут не найден.", Log.LogWarning);
                        }
                        // notclient is read separately, so profiles without it still load, with
                        // the flag defaulting to false.
                        try
                        {
                            if (node.Attributes != null)
                                _nullClients = bool.Parse(node.Attributes["notclient"].Value);
                        }
                        catch
                        {
                            _nullClients = false;
                        }
                    }
                }
            }
            // Statistics failures are only logged. The hash is taken from the file named by
            // _filename, not the filename argument, and the profile is then marked Sync.
            LoadStats();
            {
                var file = new SFile(_system.GetConfig().ProfilesPath + "\\" + _filename);
                file.GenerateHash();
                Hash = file.GetHash();
                _status =  Status_.Sync;
            }
        }

        /// <summary>
        /// Writes a Profile root holding one ProfileInfo element, one Block per mask with a Mask
        /// child per pattern, and one Client element per client id; Load reads the same shapes by
        /// name. An empty name throws after logging. Errors on info attributes rethrow, while
        /// errors on single blocks, patterns or clients are only logged.
        /// </summary>
        public void Save(string filename)
        {
            if (String.IsNullOrEmpty(filename))
            {
                Log.WriteLog("Save profile: неверное имя файла.", Log.LogWarning);
                throw new Exception();
            }

            var doc = new XmlDocument();
         
            doc.LoadXml("<Profile></Profile>");

            var nodeInfo = doc.CreateElement("ProfileInfo");
            var autoUpdateAttr = doc.CreateAttribute("autoUpdate");
            autoUpdateAttr.Value = _autoUpdate.ToString();
            var readAttr = doc.CreateAttribute("readOnly");
            readAttr.Value = _readOnly.ToString();
            var baseAttr = doc.CreateAttribute("baseProfile");
            baseAttr.Value = _baseProfile.ToString();
            var lastTimeAttr = doc.CreateAttribute("lastUpdateTime");
            // DateTime's default ToString uses the current culture, which matches the
            // DateTime.Parse in Load when both run under the same culture.
            lastTimeAttr.Value = _lastUpdateTime.ToString();
            var nameAttr = doc.CreateAttribute("name");
            nameAttr.Value = _name;
            var descriptionAttr = doc.CreateAttribute("description");
            descriptionAttr.Value = _description;
            var periodAttr = doc.CreateAttribute("period");
            // The period text is the type number followed by its argument, read back by
            // Period.Parse.
            periodAttr.Value = _period.ToString();
            var clientAttr = doc.CreateAttribute("notclient");
            clientAttr.Value = _nullClients.ToString();
            try
            {
                if (nodeInfo.Attributes != null)
                {
                    nodeInfo.Attributes.Append(autoUpdateAttr);
                    nodeInfo.Attributes.Append(lastTimeAttr);
                    nodeInfo.Attributes.Append(nameAttr);
                    nodeInfo.Attributes.Append(descriptionAttr);
                    nodeInfo.Attributes.Append(periodAttr);
                    nodeInfo.Attributes.Append(clientAttr);
                    nodeInfo.Attributes.Append(readAttr);
                    nodeInfo.Attributes.Append(baseAttr);
                }
            }
            catch
            {
                Log.WriteLog("Save profile:" + _name + ". Ошибка типа атрибута.", Log.LogWarning);
                throw;
            }

            try
            {
                if (doc.DocumentElement != null) doc.DocumentElement.AppendChild(nodeInfo);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: Save profile:" + _name + ". Элемент не создан.", Log.LogWarning);
                throw;
            }

            foreach (var mask in _maskCollection)
            {
                var nodeBlock = doc.CreateElement("Block");
                var blockAttrDir = doc.CreateAttribute("directory");
                blockAttrDir.Value = mask.Directory;
                var blockAttrOut = doc.CreateAttribute("outDirectory");
                blockAttrOut.Value = mask.OutDirectory;
                try
                {
                    if (nodeBlock.Attributes != null)
                    {
                        nodeBlock.Attributes.Append(blockAttrDir);
                        nodeBlock.Attributes.Append(blockAttrOut);
                    }
                }
                catch
                {
                    Log.WriteLog("Save profile:" + _name + ". Ошибка типа атрибута.", Log.LogWarning);
                }

                foreach (var maskS in mask.MaskCollection)
                {
                    var nodeMask = doc.CreateElement("Mask");
                    var blockMask = doc.CreateAttribute("text");
                    blockMask.Value = maskS;
                    try
                    {
                        if (nodeMask.Attributes != null) nodeMask.Attributes.Append(blockMask);
                    }
                    catch
                    {
                        Log.WriteLog("Save profile: Mask " + _name + ". Ошибка типа атрибута.", Log.LogWarning);
                    }

                    try
                    {
                        nodeBlock.AppendChild(nodeMask);
                    }
                    catch
                    {
                        Log.WriteLog("Save profile: Mask: "+_name+". Ошибка сохранения маски.", Log.LogWarning);
                    }
                }
                    

                try
                {
                    if (doc.DocumentElement != null) doc.DocumentElement.AppendChild(nodeBlock);
                }
                catch
                {
                    Log.WriteLog("Save profile:" + _name + ". Ошибка сохранения блока маски.", Log.LogWarning);
                }
            }
            {
                var clients = _clientCollection.Collection();
                foreach (var clientT in clients)
                {
                    var nodeClient = doc.CreateElement("Client");
                    var clientId = doc.CreateAttribute("id");
                    clientId.Value = clientT.Id.ToString();
                    try
                    {
                        if (nodeClient.Attributes != null) nodeClient.Attributes.Append(clientId);
                    }
                    catch
                    {
                        Log.WriteLog("Save profile:" + _name + ". Ошибка типа атрибута.", Log.LogWarning);
                    }

                    try
                    {
                        if (doc.DocumentElement != null) doc.DocumentElement.AppendChild(nodeClient);
                    }
                    catch
                    {
                        Log.WriteLog("Save profile:" + _name + ". Ошибка сохранения клиента.", Log.LogWarning);
                    }
                }
                
                if (Directory.Exists(_system.GetConfig().ProfilesPath))
                {
                    try
                    {
                        Directory.CreateDirectory(_system.GetConfig().ProfilesPath);
                    }
                    catch (Exception e)
                    {
                        Log.WriteLog(string.Format("Save profile: Не возможно создать путь: {0} : {1}", _system.GetConfig().ProfilesPath, e.Message), Log.LogError);
                        throw;
                    }
                }

                // Creates the profiles folder when it is missing, so doc.Save has a target
                // directory.
                if (!Directory.Exists(_system.GetConfig().ProfilesPath))
                {
                    try
                    {
                        Directory.CreateDirectory(_system.GetConfig().ProfilesPath);
                    }
                    catch (Exception e)
                    {
                        Log.WriteLog(string.Format("Xml document. Exception: Save profile: {0} . Cохранение файла не возможно. {1}",_name,e.Message), Log.LogError);
                        throw;
                    }
                }
                try
                {
                    doc.Save(_system.GetConfig().ProfilesPath+"\\"+filename);
                }
                catch
                {
                    Log.WriteLog("Xml document. Exception: Save profile:" + _name + ". Cохранение файла не возможно.", Log.LogError);
                    throw;
                }

                // Statistics are written only after the profile file is saved, and their failure
                // is only logged.
                SaveStats();
            }
        }

        public void Save()
        {
            Save(_filename);
        }

        /// <summary>
        /// Not ready when auto-update is off, while an Update is in progress, or without a period;
        /// otherwise ready once the next scheduled date is at or before time. Example: with a
        /// PeriodDay span of 1.06:00:00 and a last update on day 10, it becomes ready from day 11
        /// at 06:00.
        /// </summary>
        public bool IsReady(DateTime time)
        {
            if (_autoUpdate == false)
                return false;
            if (_status == Status_.Prepare)
                return false;
            if (_period == null)
                return false;            

            var updateTime = _period.GetNextDate(_lastUpdateTime, time);

            if (updateTime <= time)
                return true;
            return false;
        }

        public void Update()
        {
            // The Prepare status keeps a second Update from starting while one is running; IsReady
            // also returns false in this state.
            if (_status == Status_.Prepare)
                return;

            _status = Status_.Prepare;
            
            try
            {
                _fileScript.ReGenerate();
                // The script is saved as the profile file name plus .scn in the profiles folder.
                // On failure the status becomes Ready and the exception propagates.
                _fileScript.Save(_system.GetConfig().ProfilesPath + "\\" + _filename + ".scn");
            }
            catch (Exception)
            {
                _status = Status_.Ready;
                Log.WriteLog("Ошибка генерации сценария.");
                throw;
            }

            try
            {
                List<Client.Client> clients=null;
                // A base profile goes to every client the system knows. Otherwise it goes only to
                // its own clients, and to none when that list is empty. Only clients whose status
                // is Sync receive the profile.
                if (_baseProfile)
                    clients = _system.GetClientCollection().Collection();
                else
                    if (_clientCollection.Size() > 0)
                        clients = _clientCollection.Collection();
                if (clients != null)
                    foreach (var client in clients)
                    {
                        if(client.Status == Status_.Sync)
                            client.PushProfile(this);
                    }

                // The new time is set before the statistics line and Save, so both record this
                // update.
                _lastUpdateTime = DateTime.Now;
                _statistic.AddLine(this);
                Save();
                // Хеш считается по уже сохранённому файлу профиля, который и получит клиент.
                var file = new SFile(_system.GetConfig().ProfilesPath + "\\" + _filename);
                file.GenerateHash();
                Hash = file.GetHash();
                _status = Status_.Sync;
            }
            catch (Exception)
            {
                // Any failure after the script step leaves the status Ready and rethrows; by then
                // the update time may already have changed.
                _status = Status_.Ready;
                throw;
            }
        }

        /// <summary>
        /// Statistics live beside the profile as its file name plus .log, for example name.xml.log.
        /// A missing or unreadable file is only logged.
        /// </summary>
        public void LoadStats()
        {
            var filename = _system.GetConfig().ProfilesPath +"\\" + _filename + ".log";
            try
            {
                _statistic.Load(filename);
            }
            catch
            {
                Log.WriteLog("Файл статистики для "+_name+" не загружен.", Log.LogWarning);
            }
        }

        /// <summary>
        /// Save errors are logged, not thrown, so a statistics failure does not fail a profile save
        /// that has already completed.
        /// </summary>
        public void SaveStats()
        {
            var filename = string.Format("{0}\\{1}.log", _system.GetConfig().ProfilesPath, _filename);
            try
            {
                _statistic.Save(filename);
            }
            catch
            {
                Log.WriteLog("Файл статистики для " + _name + " не сохранён.", Log.LogWarning);
            }
        }
    }
}
