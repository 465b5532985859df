/*
 * Keeps the in-memory list of update profiles and saves it as an XML index file. Each entry in the
 * index records only the file name of a profile; the rest of each profile's data lives in its own
 * file. Load reads the index, then loads each profile's own file, then loads the shared file list.
 * GetNewProfiles compares a list sent from elsewhere with the local profiles by MD5 hash and
 * returns the names of profiles that are new or changed, deleting local profiles that are not on
 * that list. Every profile's Id is kept equal to its position in the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ModuleClient.Core;
using ModuleClient.FileList;
using ModuleClient.Period;

namespace ModuleClient.Profile
{
    public class ManagerProfile
    {
        private readonly Core.System _system;
        /// <summary>
        /// Set only by Load(string). Until then, Save() gets null here, logs an error and writes
        /// nothing.
        /// </summary>
        private string _fileConfig;
        /// <summary>
        /// Every add and delete keeps each profile's Id equal to its index in this list.
        /// </summary>
        private readonly List<Profile> _profileCollection = new List<Profile>();
        private readonly FileList.FileList _fileList;

        public ManagerProfile(Core.System system)
        {
            _system = system;
            _fileList = new FileList.FileList(_system);
        }

        public FileList.FileList GetFileList()
        {
            return _fileList;
        }

        public List<Profile> GetProfileCollection()
        {
            return _profileCollection;
        }

        public Profile GetProfile(int index)
        {
            // An index outside the list gives null instead of throwing.
            return index >= 0 && index < _profileCollection.Count ? _profileCollection[index] : null;
        }

        public void Save()
        {
            Save(_fileConfig);
        }

        public void Save(string filename)
        {
            if (String.IsNullOrEmpty(filename))
            {
                Log.WriteLog("Не правильный файл списка профилей.", Log.LogType.Error);
                return;
            }

            var doc = new XmlDocument();
            // Only each profile's file name is written here; the profile's own settings and masks
            // are written by Profile.Save.
            doc.LoadXml("<ProfileCollection></ProfileCollection>");
            foreach (var profile in _profileCollection)
            {
                var xmlProfile = doc.CreateElement("Profile");

                var attrFilename = doc.CreateAttribute("filename");
                attrFilename.Value = profile.GetFilename();

                try
                {
                    if (xmlProfile.Attributes != null) xmlProfile.Attributes.Append(attrFilename);
                }
                catch
                {
                    Log.WriteLog("Save profile collection:" + filename + ". Ошибка типа атрибута. ");
                }

                try
                {
                    if (doc.DocumentElement != null) doc.DocumentElement.AppendChild(xmlProfile);
                }
                catch
                {
                    Log.WriteLog("Xml document. Exception: Save profile collection:" + filename + ". Элемент не создан.");
                }
            }
            try
            {
                // An existing index file is overwritten; a write failure is logged and rethrown.
                doc.Save(filename);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception: сохранение файла не возможно.", Log.LogType.Error);
                throw;
            }
        }

        public void SaveProfiles()
        {
            foreach (var profile in _profileCollection)
            {
                profile.Save();
            }
        }

        public void SaveFileList()
        {
            try
            {
                // The relative name is resolved against the process's current directory. A failure
                // is only logged, so callers cannot tell that nothing was saved.
                _fileList.Save("files.flist");
            }
            catch (Exception e)
            {
                Log.WriteLog("Список файлов не сохранён: " + e.Message, Log.LogType.Error);
            }
        }

        public void Load(string filename)
        {
            if (String.IsNullOrEmpty(filename))
            {
                Log.WriteLog("Не правильный файл списка профилей.", Log.LogType.Error);
                return;
            }

            // The path is stored before parsing, so even if parsing fails, a later Save() writes
            // the index back to this path.
            _fileConfig = filename;
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(filename);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception. Ошибка загрузки файла: " + filename, Log.LogType.Error);
                throw;
            }
            if (doc.DocumentElement != null)
            {
                var nodes = doc.DocumentElement.ChildNodes;
                // The list is not cleared first, so calling Load twice adds every indexed profile
                // a second time.
                foreach (XmlNode node in nodes)
                {
                    if (node.Name == "Profile")
                    {
                        try
                        {
                            if (node.Attributes != null)
                            {
                                // A missing attribute indexes to null, and reading Value then
                                // throws; the catch logs this and skips that node.
                                var filenameP = node.Attributes["filename"].Value;
                                CreateProfile(filenameP);
                            }
                        }
                        catch
                        {
                            Log.WriteLog(String.Format("Xml document. Exception: {0}:  Атрибут <filename> не найден.", node.Name));
                        }
                    }
                }
            }
            foreach (var profile in _profileCollection)
            {
                try
                {
                    // A profile whose file cannot be read is logged and stays in the list with
                    // Status 0.
                    profile.Load();
                }
                catch
                {
                    Log.WriteLog(String.Format("Менеджер профилей: Профиль не загружен: {0}.", profile.GetFilename()), Log.LogType.Error);
                }
            }
            LoadFileList();
        }

        public void LoadFileList()
        {
            try
            {
                _fileList.Load("files.flist");
            }
            catch
            {
                Log.WriteLog("Список файлов не найден.");
            }
        }

        /// <summary>
        /// CreateProfile has already put the profile in the list. SetName leaves the file name as
        /// given, so with save set the profile is written to that file and the index is written to
        /// the path from Load.
        /// </summary>
        public Profile AddProfile(string filename, bool autoUpdate, string name, string description, DateTime dataTime, Period.Period period = null, bool save = true)
        {
            var profile = CreateProfile(filename);
            profile.SetAutoUpdate(autoUpdate);
            profile.SetName(name);
            profile.SetDescription(description);
            profile.SetDateTime(dataTime);
            profile.SetPeriod(period ?? new Period.Period());
            if (save)
            {
                profile.Save();
                Save();
            }

            return profile;
        }

        public Profile AddProfile(string name, bool autoUpdate, string description, Period.Period period = null, bool save = true)
        {
            // The file name comes from the profile name, for example "Main" gives "Main.xml". The
            // last update time is set to now.
            var profile = CreateProfile(name + ".xml");
            profile.SetAutoUpdate(autoUpdate);
            profile.SetName(name);
            profile.SetDescription(description);
            profile.SetDateTime(DateTime.Now);
            profile.SetPeriod(period ?? new Period.Period());
            if (save)
            {
                profile.Save();
                Save();
            }

            return profile;
        }

        public void AddProfile(Profile profile)
        {
            // The count before adding equals the new index. For example, a third profile gets Id
            // 2.
            profile.Id = _profileCollection.Count;
            _profileCollection.Add(profile);
        }

        public void DelProfile(Profile profile, bool save = true)
        {
            _profileCollection.Remove(profile);
            // The profile file is looked up under ProfilesPath. A failed delete is only logged,
            // and the profile stays out of the list.
            var fileProfile = _system.GetConfig().ProfilesPath + "\\" + profile.GetFilename();
            if (File.Exists(fileProfile))
            {
                try
                {
                    File.Delete(fileProfile);
                }
                catch (Exception ex)
                {
                    Log.WriteLog(String.Format("Удаление профиля: Файла профиля не существует. {0}\\{1}. {2}", _system.GetConfig().FileProfiles,
                                               profile.GetFilename(), ex.Message), Log.LogType.Warning);
                }
            }
            var i = 0;
            // Renumbering after removal keeps Ids equal to positions. For example, removing Id 1
            // from Ids 0, 1, 2 leaves Ids 0, 1.
            foreach (var prof in _profileCollection)
            {
                prof.Id = i;
                i++;
            }
            if (save) Save();
        }

        public void DelProfile(int index)
        {
            // Unlike the other overload, this leaves the profile file and the index file
            // untouched. An index out of range changes nothing, but the loop still renumbers.
            var profile = GetProfile(index);
            if (profile != null) _profileCollection.Remove(profile);
            var i = 0;
            foreach (var prof in _profileCollection) prof.Id = i++;
        }

        public Profile CreateProfile(string filename)
        {
            // The profile file is not read here; the new profile keeps Status 0 until Load is
            // called on it.
            var profile = new Profile(_system, filename);
            AddProfile(profile);
            return profile;
        }

        public Profile GetProfile(string filename)
        {
            // The name match is exact and case sensitive, and the first match wins.
            return _profileCollection.FirstOrDefault(profile => profile.GetFilename() == filename);
        }

        public List<string> GetNewProfiles(List<Profile> profileCollection)
        {
            var profileUpdateCollection = new List<string>();

            foreach (var profile in profileCollection)
            {
                var prof = GetProfile(profile.GetFilename());
                if (prof != null)
                {
                    // The hash is worked out again from the local file each time and stored on the
                    // profile before the string comparison.
                    prof.Hash = _system.CalculateMd5(_system.GetConfig().ProfilesPath + "\\" + prof.GetFilename());
                    if (prof.Hash != profile.Hash)
                    {
                        profileUpdateCollection.Add(prof.GetFilename());
                    }
                }
                else
                {
                    // A name with no local profile counts as new. For example, with incoming A and
                    // B and only A and C held locally, B is always returned, and A is returned
                    // only if its hash differs.
                    profileUpdateCollection.Add(profile.GetFilename());
                }
            }
            // Deletion happens after the comparison, so the returned names are not affected by it.
            ClearNotProfiles(profileCollection);
            return profileUpdateCollection;
        }

        private void ClearNotProfiles(List<Profile> profileCollection)
        {
            var profileDelCollection = new List<Profile>();

            foreach (var profile in _profileCollection)
            {
                var one = profile;
                // This match ignores case, unlike GetProfile. A local "a.xml" is kept for an
                // incoming "A.xml", yet it is still reported as new.
                var b = profileCollection.Any(prof => prof.GetFilename().ToLower() == one.GetFilename().ToLower());
                if (!b) profileDelCollection.Add(profile);
            }

            foreach (var p in profileDelCollection)
            {
                // Each deletion also removes the profile's file and rewrites the index file.
                DelProfile(p);
            }
        }


        public List<string> GetNewProfiles(string filename)
        {
            if (String.IsNullOrEmpty(filename))
            {
                Log.WriteLog("Не правильный файл конфига.", Log.LogType.Error);
                throw new Exception();
            }

            var profileCollection = new List<Profile>();

            var doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(filename);
            }
            catch
            {
                Log.WriteLog("Xml document. Exception. Ошибка загрузки файла: " + filename, Log.LogType.Warning);
                throw;
            }
            if (doc.DocumentElement != null)
            {
                var nodes = doc.DocumentElement.ChildNodes;
                foreach (XmlNode node in nodes)
                {
                    try
                    {
                        // Nodes other than Profile are skipped. A Profile node without a filename
                        // or hash attribute throws, which stops the whole call before any
                        // comparison or deletion.
                        if (node.Name != "Profile" || node.Attributes == null) continue;
                        var filenameP = node.Attributes["filename"].Value;
                        // This temporary profile only carries the name and hash for the comparison
                        // and is never added to the list.
                        var newProfile = new Profile(_system, filenameP) { Hash = node.Attributes["hash"].Value };
                        profileCollection.Add(newProfile);
                    }
                    catch
                    {
                        Log.WriteLog("Xml document. Exception: " + node.Name + ": Атрибут не найден.", Log.LogType.Error);
                        throw;
                    }
                }
            }

            return GetNewProfiles(profileCollection);
        }

        public void AddProfile(string filename)
        {
            var profile = GetProfile(filename);
            if (profile == null)
            {
                profile = new Profile(_system, filename);
                // If the file cannot be read, Load throws before the profile is added, so the list
                // and the index stay unchanged.
                profile.Load();
                profile.Id = _profileCollection.Count;
                _profileCollection.Add(profile);
                Save();
            }
            else
            {
                // On reload, the local auto-update choice overrides the value stored in the
                // profile file.
                var b = profile.GetAutoUpdate();
                profile.Load();
                profile.SetAutoUpdate(b);
            }
        }

        public void RefreshFiles()
        {
            foreach (var profile in _profileCollection)
            {
                // Each profile is passed to the file list in list order.
                _fileList.AddProfile(profile);
            }
        }

        public void UpdateNow(List<Profile> profileCollection)
        {
            // The given list is passed to the network part as is; it need not be this manager's
            // own list.
            _system.GetNetWork().UpdateNow(profileCollection);
        }
    }
}
