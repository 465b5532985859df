/*
 * Keeps one client's server-side state: identity fields, the time of its last contact, a queue of
 * profiles waiting to go to it, and the results it has reported. Profiles enter the queue through
 * PushProfile, which also drops any earlier result for that profile, and leave through PopProfile
 * in arrival order. Results are added either from a file list or by loading a FileScript file,
 * which is deleted afterwards. GetProfiles asks the shared System's profile manager which profiles
 * apply to this client. GetFileProfiles writes the auto-update ones, with their hashes, to a
 * temporary XML file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ModuleUpdate.Core;
using ModuleUpdate.Profile;

namespace ModuleUpdate.Client
{
    public class Client 
    {
        private readonly ModuleUpdate.Core.System _system;
        public uint Id;
        public string Name;
        public string Description;
        public bool Connection;
        public string Ip;
        public int Status;
        public DateTime LastConnect;

        /// <summary>
        /// True when the last contact was less than 20 minutes ago; for example, 19 minutes gives
        /// true and exactly 20 gives false. The constructor sets LastConnect to DateTime.MinValue,
        /// so a client counts as disconnected until something sets that field.
        /// </summary>
        public bool IsConnection
        {
            get
            {
                var delta = DateTime.Now - LastConnect;
                if (delta < new TimeSpan(0, 20, 0))
                    return true;
                return false;
            }
        }
        
        /// <summary>
        /// Profiles waiting to be handed to the client, oldest first; PushProfile keeps at most one
        /// entry per profile Id.
        /// </summary>
        public Queue<Profile.Profile> CurrentProfile = new Queue<Profile.Profile>();
        public List<ClientResult> ResultCollection = new List<ClientResult>();

        public Client(ModuleUpdate.Core.System system, uint id, string name, string description, bool connection, string ip, int status)
        {
            Id = id;
            Name = name;
            Description = description;
            Connection = connection;
            Ip = ip;
            Status = status;
            LastConnect = DateTime.MinValue;
            _system = system;
        }

        /// <summary>
        /// Does nothing if a queued profile already has the same Id, so pushing twice queues the
        /// profile once. Otherwise it first removes any stored result whose Profile is == to this
        /// one, so an old result does not stay alongside the new request.
        /// </summary>
        public void PushProfile(Profile.Profile profile)
        {
            if(CurrentProfile.Any(cProfile => cProfile.Id == profile.Id))
                return;

            ResultCollection.RemoveAll(result => result.Profile == profile);
            CurrentProfile.Enqueue(profile);
        }

        /// <summary>
        /// Returns null rather than throwing when the queue is empty, so callers must check for
        /// null.
        /// </summary>
        public Profile.Profile PopProfile()
        {
            if (CurrentProfile.Count == 0)
                return null;

            return CurrentProfile.Dequeue();
        }

        public void AddResult(Profile.Profile profile, List<SFile> fileCollection)
        {
            var result = new ClientResult(profile);
            result.AddFileCollection(fileCollection);
            ResultCollection.Add(result);
        }

        /// <summary>
        /// Loads the file through FileScript and stores its file list as a new result via the other
        /// overload. It then deletes the file if it still exists. A failed delete is only logged,
        /// so the result is kept and the method returns normally.
        /// </summary>
        public void AddResult(Profile.Profile profile, string filename)
        {
            var result = new FileScript(profile);
            result.Load(filename);
            AddResult(profile, result.GetFileCollection());
            if(File.Exists(filename))
            {
                try
                {
                    File.Delete(filename);
                }
                catch (Exception)
                {
                    Log.WriteLog("Файл ошибок не удалён.");
                }
            }
        }

        /// <summary>
        /// Base profiles are returned for every client. Any other profile is returned only when its
        /// NullClients flag is false and its own client collection finds this client.
        /// </summary>
        public List<Profile.Profile> GetProfiles()
        {
            var result = new List<Profile.Profile>();
            foreach (var profile in _system.GetManagerProfile().GetProfileCollection())
            {
                if (profile.BaseProfile)
                {
                    result.Add(profile);
                }
                else
                {
                    if (!profile.NullClients)
                    {
                        if (profile.GetClientCollection().GetClient(this) != null)
                            result.Add(profile);
                    }
                }       
            }
            return result;
        }

        /// <summary>
        /// Always rewrites the file and returns its path, even when no profile qualifies; in that
        /// case the file holds an empty Profiles element. Errors while setting attributes,
        /// appending elements or saving are logged and rethrown.
        /// </summary>
        public string GetFileProfiles()
        {
            const string folder = "tmp";
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            // For Id 5 this gives tmp\5ClientTemp.xml, relative to the current working directory,
            // so each client has its own file and a later call overwrites it.
            var fileName = string.Format("{0}\\{1}ClientTemp.xml", folder, Id);

            if (String.IsNullOrEmpty(fileName))
            {
                Log.WriteLog("Не правильный файл конфига.", Log.LogError);
                throw new Exception();
            }

            var profiles = GetProfiles();
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml("<Profiles></Profiles>");

            // Profiles are listed only when Status equals Status_.Sync; in any other status the
            // saved document stays empty.
            if (Status == Status_.Sync)
            {
                foreach (var profile in profiles)
                {
                    if(!profile.AutoUpdate)
                        continue;

                    // A profile is written only if it is marked AutoUpdate and has a non-empty
                    // hash; each one becomes a Profile element with filename and hash attributes.
                    if(String.IsNullOrEmpty(profile.Hash))
                        continue;

                    XmlNode newElem = xmlDoc.CreateElement("Profile");
                    XmlAttribute filenameAttr = xmlDoc.CreateAttribute("filename");
                    filenameAttr.Value = profile.GetFilename();
                    XmlAttribute hashAttr = xmlDoc.CreateAttribute("hash");
                    hashAttr.Value = profile.Hash;
                    try
                    {
                        if (newElem.Attributes != null)
                        {
                            newElem.Attributes.Append(filenameAttr);
                            newElem.Attributes.Append(hashAttr);
                        }
                    }
                    catch (Exception)
                    {
                        Log.WriteLog("Xml document. Exception: Profile: Атрибут не установлен.", Log.LogError);
                        throw;
                    }

                    try
                    {
                        if (xmlDoc.DocumentElement != null)
                            xmlDoc.DocumentElement.AppendChild(newElem);
                    }
                    catch (Exception)
                    {
                        Log.WriteLog("Xml document. Exception: Profile: Элемент не установлен.", Log.LogError);
                        throw;
                    }
                }
            }

            try
            {
                xmlDoc.Save(fileName);
            }
            catch (Exception ex)
            {
                Log.WriteLog(String.Format("Xml document. Exception: сохранение файла {0} не возможно. {1}", fileName, ex.Message), Log.LogError);
                throw;
            }
            
            return fileName;
        }
    }
}
