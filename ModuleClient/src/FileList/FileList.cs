/*
 * Keeps a register of folders, each tied to a profile and flagged active or inactive, and saves it
 * to or loads it from XML. Each entry sits in the full list and in the active or inactive list
 * that matches its flag. AddDir, DelDir, SetFileCollection and the activation methods keep these
 * lists in step, and keep each Id equal to the entry's position in the full list so GetDir(int)
 * can index by it. AddProfile fills the register from a profile's masks, resolved against the
 * configured main folder. Load rebuilds the register from Save's format and resolves profiles
 * through the profile manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModuleClient.Core;
using ModuleClient.Profile;
using System.Xml;
using System.IO;

namespace ModuleClient.FileList
{
    public class FileList
    {
        /// <summary>
        /// Supplies the configuration, whose main folder AddProfile reads, and the profile manager
        /// that Load uses to resolve saved profile names.
        /// </summary>
        private readonly ModuleClient.Core.System _system;

        public FileList(ModuleClient.Core.System system)
        {
            _system = system;
        }

        //Полный список файлов с каталогами
        private readonly List<LDir> _dirCollection = new List<LDir>();
        //Активные файлы
        private readonly List<LDir> _dirCollectionActive = new List<LDir>();
        //Не активные файлы
        private readonly List<LDir> _dirCollectionDeActive = new List<LDir>();

        /// <summary>
        /// Очистить список файлов.
        /// </summary>
        public void Clear()
        {
            _dirCollection.Clear();
            _dirCollectionActive.Clear();
            _dirCollectionDeActive.Clear();
        }

        /// <summary>
        /// Получить каталог с именем файла.
        /// </summary>
        /// <param name="path">Имя файла.</param>
        /// <returns>Каталог.</returns>
        public LDir GetDir(string path)
        {
            // Both sides are lowercased, so lookup ignores case: "C:\Data" finds an entry stored
            // as "c:\data". Only a whole-path match counts, the first in list order wins, and null
            // means no match.
            path = path.ToLower();
            foreach (var lDir in _dirCollection)
            {
                if (lDir.Path.ToLower() == path)
                {
                    return lDir;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first stored folder that is the given path or one of its parent folders;
        /// a sibling whose name only begins the same does not count. Stored paths are already
        /// lowercase, so only the argument needs lowering. With nested folders stored, the first
        /// in list order wins, not the deepest.
        /// </summary>
        public LDir GetDirInner(string path)
        {
            // Worked example: for "C:\Work\Logs" the search text is "c:\work\logs\", which
            // contains a stored "c:\work" plus backslash but not a stored "c:\wor" plus backslash.
            path = path.ToLower() + "\\";
            foreach (var lDir in _dirCollection)
            {
                if(path.IndexOf(lDir.Path + "\\")!=-1)
                {
                    return lDir;
                }
            }
            return null;
        }

        private void AddProfile(DirectoryInfo dir,string mask,Profile.Profile profile)
        {
            // Only subfolders of dir that match the mask are enumerated, at every depth; dir
            // itself is never added here.
            foreach (DirectoryInfo fileInfo in dir.GetDirectories(mask, SearchOption.AllDirectories))
            {
                var currentDir = GetDir(fileInfo.FullName);
                // A folder that is already registered keeps its existing entry and profile, so
                // when profiles overlap, the first one to claim a folder keeps it.
                if (currentDir == null)
                {
                    LDir currentlDir = new LDir()
                        {
                            Path = fileInfo.FullName.ToLower(),
                            Active = true,
                            CurrentProfile = profile
                        };
                    // Paths are stored lowercase, which GetDir and GetDirInner rely on; entries
                    // added this way start active.
                    AddDir(currentlDir);
                }
            }

        }

        public void DelProfile(ModuleClient.Profile.Profile profile)
        {
            // Iterates over a copy because DelDir removes from _dirCollection during the loop;
            // entries with no profile are skipped, and each removal renumbers the remaining Ids.
            foreach (var lDir in _dirCollection.ToList())
            {
                if(lDir.CurrentProfile!=null)
                if (lDir.CurrentProfile.Id == profile.Id)
                {
                    DelDir(lDir);
                }
            }
        }

        public void AddProfile(Profile.Profile profile)
        {
            // Output folders without a drive colon are resolved against this configured main
            // folder.
            var mainDirProfile = _system.GetConfig().MainDir;

            var maskCollection = profile.GetMaskCollection();
            foreach (var mask in maskCollection)
            {
                // Only masks whose Directory is set are used, but the folder actually scanned
                // comes from OutDirectory.
                if(mask.Directory!=null)
                {
                    string dir = mask.OutDirectory;
                    if (dir.Length > 0)
                    {
                        // Trailing slashes of either kind are stripped, e.g. "reports//" becomes
                        // "reports"; a value made only of slashes ends up empty.
                        while (dir.Length > 0 && (dir[dir.Length -1]=='\\' || dir[dir.Length-1]=='/'))
                        {
                            dir = dir.Remove(dir.Length - 1, 1);
                        }
                    }
                    // A path with no colon counts as relative: "reports" becomes the main folder,
                    // a backslash and "reports", and an emptied path becomes the main folder
                    // followed by a backslash.
                    if(dir.IndexOf(":")==-1)
                    {
                        dir = string.Format("{0}\\{1}", mainDirProfile, dir);
                    }
                    if(Directory.Exists(dir))
                    {
                        var directoryInfo = new DirectoryInfo(dir);
                       
                        // Each pattern is scanned separately; a folder matched by two patterns is
                        // still added once because of the GetDir check.
                        foreach (var m in mask.MaskCollection)
                        {
                            AddProfile(directoryInfo,m, profile);
                        }
                    }
                    else
                    {
                        // The warning quotes mask.Directory rather than the resolved path that was
                        // tested.
                        Log.WriteLog("Генератор сценария: Не найден путь: " + mask.Directory, Log.LogType.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Добавить каталог.
        /// </summary>
        /// <param name="lDir">Каталог</param>
        public void AddDir(LDir lDir)
        {
            // The new Id equals the entry's index at the end of the full list. The entry then goes
            // into the active or inactive list according to its flag at insert time.
            lDir.Id = _dirCollection.Count;
            _dirCollection.Add(lDir);
            if(lDir.Active)
            {
                _dirCollectionActive.Add(lDir);
            }
            else
            {
                _dirCollectionDeActive.Add(lDir);
            }
        }

        /// <summary>
        /// Удалить каталог.
        /// </summary>
        /// <param name="lDir">Каталог.</param>
        public void DelDir(LDir lDir)
        {
            // List.Remove returns false instead of failing when the entry is absent, so all three
            // lists can be tried. Later entries shift down, which is why RefrshId follows.
            _dirCollection.Remove(lDir);
            _dirCollectionActive.Remove(lDir);
            _dirCollectionDeActive.Remove(lDir);
            RefrshId();
        }

        /// <summary>
        /// Обновить нумерацию
        /// </summary>
        public void RefrshId()
        {
            // Sets each Id to its index in the full list. For example, after deleting Id 1 from
            // Ids 0, 1 and 2, the last entry becomes 1; GetDir(int) depends on this.
            int i = 0;
            foreach (var lDir in _dirCollection)
            {
                lDir.Id = i;
                i++;
            }
        }

        /// <summary>
        /// Добавить выбранный каталог в список активных.
        /// </summary>
        /// <param name="lDir">Выбранный каталог.</param>
        public void AddActiveDir(LDir lDir)
        {
            // Removing from both lists first means an entry that is already active is not added a
            // second time; it simply moves to the end. The full list and Ids are untouched.
            lDir.Active = true;
            _dirCollectionDeActive.Remove(lDir);
            _dirCollectionActive.Remove(lDir);
            _dirCollectionActive.Add(lDir);
        }

        /// <summary>
        /// Добавить выбранный каталог в список не активных.
        /// </summary>
        /// <param name="lDir">Выбранный каталог</param>
        public void AddDeActiveDir(LDir lDir)
        {
            // Mirror of AddActiveDir: removing from both lists first keeps a repeated call from
            // leaving a second copy in the inactive list.
            lDir.Active = false;
            _dirCollectionDeActive.Remove(lDir);
            _dirCollectionActive.Remove(lDir);
            _dirCollectionDeActive.Add(lDir);
        }

        /// <summary>
        /// Установить список файлов.
        /// </summary>
        /// <param name="dirCollection">Список устанавливаемых файлов</param>
        public void SetFileCollection(List<LDir> dirCollection)
        {
            // The given entries are shared rather than copied, and RefrshId overwrites their Ids
            // to match their new positions.
            Clear();
            _dirCollection.AddRange(dirCollection);
            foreach (var f in dirCollection)
            {
                if (f.Active)
                {
                    _dirCollectionActive.Add(f);
                }
                else
                {
                    _dirCollectionDeActive.Add(f);
                }
            }
            RefrshId();
        }

        /// <summary>
        /// Получить каталоги, для которых проводится инициация.
        /// </summary>
        /// <returns>Список активируемых файлов.</returns>
        public List<LDir> GetActiveDir()
        {
            // Returns the live internal list, so changes made through it alter this object's state
            // directly and bypass Id renumbering.
            return _dirCollectionActive;
        }

        /// <summary>
        /// Получить список деактивированных файлов
        /// </summary>
        public List<LDir> GetDeActiveDir()
        {
            return _dirCollectionDeActive;
        }

        /// <summary>
        /// Получить список всех каталогов
        /// </summary>
        public List<LDir> GetAllDirs()
        {
            // Also the live list; its order defines every entry's Id.
            return _dirCollection;
        }

        /// <summary>
        /// Получить список каталогов согласно профиля.
        /// </summary>
        public List<LDir> GetProfileFile(ModuleClient.Profile.Profile profile)
        {
            // Only inactive entries are searched, matched by profile Id.
            return _dirCollectionDeActive.Where(lFile => lFile.CurrentProfile.Id == profile.Id).ToList();
        }

        /// <summary>
        /// Получить список всех каталогов по имени профиля.
        /// </summary>
        public List<LDir> GetAllDirs(string profileName)
        {
            // A null or empty name returns the live full list. Otherwise a new list holds entries
            // whose profile name contains the text, ignoring case, e.g. "arch" matches "Archive".
            if (string.IsNullOrEmpty(profileName)) return GetAllDirs();
            profileName = profileName.ToLower();
            List<LDir> returnlDirs = new List<LDir>();
            foreach (var lDir in _dirCollection)
            {
                if (lDir.CurrentProfile.Name.ToLower().IndexOf(profileName,0)!=-1)
                {
                    returnlDirs.Add(lDir);
                }
            }
            return returnlDirs;
        }

        /// <summary>
        /// Получить список активных каталогов согласно имени профиля.
        /// </summary>
        public List<LDir> GetActiveDir(string profileName)
        {
            // Same case-insensitive substring filter as GetAllDirs(string), applied only to active
            // entries.
            if (string.IsNullOrEmpty(profileName)) return GetActiveDir();
            profileName = profileName.ToLower();
            List<LDir> returnlDirs = new List<LDir>();
            foreach (var lDir in _dirCollectionActive)
            {
                if (lDir.CurrentProfile.Name.ToLower().IndexOf(profileName, 0) != -1)
                {
                    returnlDirs.Add(lDir);
                }
            }
            return returnlDirs;
        }

        /// <summary>
        /// Получить список не активных каталогов, согласно имени профиля.
        /// </summary>
        public List<LDir> GetDeActiveDir(string profileName)
        {
            // Same filter applied only to inactive entries; an empty name returns the live
            // inactive list.
            if (string.IsNullOrEmpty(profileName)) return GetDeActiveDir();
            profileName = profileName.ToLower();
            List<LDir> returnlDirs = new List<LDir>();
            foreach (var lDir in _dirCollectionDeActive)
            {
                if (lDir.CurrentProfile.Name.ToLower().IndexOf(profileName, 0) != -1)
                {
                    returnlDirs.Add(lDir);
                }
            }
            return returnlDirs;
        }

        /// <summary>
        /// Получить каталоги согласно идентификатору.
        /// </summary>
        /// <param name="id">Идентификатор.</param>
        /// <returns>Объект каталога.</returns>
        public LDir GetDir(int id)
        {
            // The id is used directly as an index, which works because Ids match positions; any id
            // at or past the end yields null.
            if (id >= _dirCollection.Count)
            {
                return null;
            }
            return _dirCollection[id];
        }

        #region Сохранение/загрузка файлов

        /// <summary>
        /// Сохранить список файлов для выполнения инициации.
        /// </summary>
        /// <param name="filename">имя файла сценария.</param>
        /// <exception cref="XmlException">Ошибка записи.</exception>
        public void Save(string filename)
        {
            // An empty file name is logged, and nothing is written.
            if (string.IsNullOrEmpty(filename))
            {
                Log.WriteLog("Не правильный файл списка.", Log.LogType.Error);
                return;
            }
            XmlDocument xDoc = new XmlDocument();

            // The FileList root gets one LFile child per entry, in full-list order.
            xDoc.LoadXml("<FileList></FileList>");
            foreach (var lDir in _dirCollection)
            {
                var newNode = xDoc.CreateElement("LFile");
                var newAttrPath = xDoc.CreateAttribute("path");
                newAttrPath.Value = lDir.Path;
                var newAttrActive = xDoc.CreateAttribute("active");
                // bool.ToString writes "True" or "False", which bool.Parse in Load reads back.
                newAttrActive.Value = lDir.Active.ToString();
                var newAttrProfile = xDoc.CreateAttribute("profile");
                if(lDir.CurrentProfile!=null)
                {
                    // The profile is stored by its file name, which Load passes to the profile
                    // manager's GetProfile.
                    newAttrProfile.Value = lDir.CurrentProfile.GetFilename();
                }
                else
                {
                    // An entry with no profile gets a single space; on load it is kept only if
                    // GetProfile returns a profile for that value.
                    newAttrProfile.Value = " ";
                }
                try
                {
                    if (null != newNode.Attributes)
                    {
                        newNode.Attributes.Append(newAttrPath);
                        newNode.Attributes.Append(newAttrActive);
                        newNode.Attributes.Append(newAttrProfile);
                    }
                }
                catch
                {
                    Log.WriteLog("Xml document. Exception: LFile: Атрибут не установлен.", Log.LogType.Error);
                    // Errors are logged and then rethrown, so the caller still receives the
                    // exception.
                    throw;
                }

                try
                {
                    if (null != xDoc.DocumentElement)
                        xDoc.DocumentElement.AppendChild(newNode);
                }
                catch
                {
                    Log.WriteLog("Xml document. Exception: LFile: Элемент не установлен.", Log.LogType.Error);
                    throw;
                }
            }
            //сохраняем документ
            try
            {
                // Nothing reaches disk until the whole document is built; a save error is logged
                // with its message and rethrown.
                xDoc.Save(filename);
            }
            catch (Exception ex)
            {
                Log.WriteLog(string.Format("Xml document. Exception: сохранение файла {0} не возможно. {1}", filename, ex.Message), Log.LogType.Error);
                throw;
            }


        }


        /// <summary>
        /// Загрузить список файлов.
        /// </summary>
        /// <param name="filename">Имя файла.</param>
        /// <exception cref="XmlException">Ошибка считывания.</exception>
        public void Load(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                Log.WriteLog("Не правильный файл сценария.", Log.LogType.Error);
                return;
            }
            XmlDocument xDoc = new XmlDocument();
            // With no resolver, external resources that the file references, such as a DTD, are
            // not fetched.
            xDoc.XmlResolver = null;
            try
            {
                xDoc.Load(filename);
            }
            catch (Exception)
            {

                throw;
            }

            // Clearing happens only after parsing succeeds, so an unreadable file leaves the
            // current register intact.
            Clear();
            if (xDoc.DocumentElement != null)
            {
                var childNodes = xDoc.DocumentElement.ChildNodes;
                foreach (XmlNode xNode in childNodes)
                {
                    try
                    {
                        // Child nodes with any other name are ignored.
                        if (xNode.Name == "LFile")
                        {
                            if (xNode.Attributes != null)
                            {
                                var currentProfile =
                                    _system.GetManagerProfile().GetProfile(xNode.Attributes["profile"].Value);
                                // Entries whose profile cannot be resolved are dropped without a
                                // log entry.
                                if(currentProfile!=null)
                                {
                                    // A missing attribute, or an active value other than true or
                                    // false, throws here and is logged and rethrown, which leaves
                                    // the entries read so far in the register.
                                    var currentDir = new LDir()
                                        {
                                            Path = xNode.Attributes["path"].Value.ToLower(),
                                            Active = bool.Parse(xNode.Attributes["active"].Value),
                                            CurrentProfile = currentProfile
                                        };
                                    // AddDir assigns Ids in file order and places the entry
                                    // according to its Active flag.
                                    AddDir(currentDir);
                                }

                            }
                        }
                    }
                    catch
                    {
                        Log.WriteLog("Xml document. Exception: " + xNode.Name + ": Атрибут не найден.", Log.LogType.Error);
                        throw;
                    }
                }
            }
        #endregion
        }
    }
}
