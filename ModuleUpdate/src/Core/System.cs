/*
 * Owns the server's main parts (the configuration, the client list, the profile manager and the
 * network server) and starts, stops and saves them together. Start builds fresh instances, then
 * loads each part from file; when a load throws, it logs a line and falls back to defaults. The
 * config loads first because the client and profile file names come from it. The other parts
 * receive this object and reach one another through its getters. Save, SaveConfig, SaveClients and
 * DelClient need Start to have run, since the constructor leaves every field null.
 */
using System;
using ModuleUpdate.Client;
using ModuleUpdate.Net;
using ModuleUpdate.Profile;

namespace ModuleUpdate.Core
{
    public class System
    {
        private ManagerProfile _managerProfile;
        private ClientList _allClientCollection;
        private Config _config;
        private string _fileConfig;
        private NetServer _netServer;

        public string FileConfig
        {
            get { return _fileConfig; }
            set { _fileConfig = value; }
        }

        public System()
        {
            _netServer = null;
            _config = null;
            _managerProfile = null;
            _allClientCollection = null;
        }

        /// <summary>
        /// Loading failures are swallowed, but a failure in the network server's start is logged
        /// and rethrown, so a true result means the server started. Calling Start again replaces
        /// every part with a new instance.
        /// </summary>
        public bool Start(string fileName = "config.xml")
        {           
            Log.WriteLog(string.Format("***** Updater Server <{0}> *****", DateTime.Now));
            Initialize(fileName);
            #region Config file
            try
            {
                _config.Load(_fileConfig);
            }
            catch
            {
                Log.WriteLog(string.Format("Конфиг системы загружен с базовыми параметрами."));
            }
            #endregion
            #region Client file
            try
            {
                _allClientCollection.Load(_config.FileClients);
            }
            catch
            {
                Log.WriteLog("Список клиентов загружен с базовыми параметрами.");
            }
            #endregion
            #region Profiles file
            try
            {
                _managerProfile.Load(_config.FileProfiles);
            }
            catch
            {
                Log.WriteLog("Менеджер профилей загружен с базовыми параметрами.");
            }
            #endregion

            _managerProfile.Start();
            
            try
            {
                _netServer.Start();
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLog(String.Format("Ошибка старта системы. {0}", ex.Message), Log.LogError);
                throw;
            }
        }

        /// <summary>
        /// Tries to stop both parts even if the first one fails. After both errors are logged, it
        /// throws one plain exception if either stop failed.
        /// </summary>
        public bool Stop()
        {
            bool isError = false;
            try
            {
                _managerProfile.Stop();
            }
            catch (Exception ex)
            {
                isError = true;
                Log.WriteLog("Менеджер профилей не остановлен. " + ex, Log.LogError);
            }

            try
            {
                _netServer.Stop();
            }
            catch (Exception ex)
            {
                isError = true;
                Log.WriteLog("Сетевая система не остановлена. " + ex, Log.LogError);
            }

            if (isError)
                throw new Exception();
            
            return true;
        }

        /// <summary>
        /// Writes the config first, then the profile manager and its profiles, then the client list
        /// to the file named by the config.
        /// </summary>
        public void Save()
        {
            SaveConfig();
            _managerProfile.Save();
            _managerProfile.SaveProfiles();
            SaveClients();
        }

        public void SaveConfig()
        {
            _config.Save(_fileConfig);
        }

        public void SaveClients()
        {
            _allClientCollection.Save(_config.FileClients);
        }

        /// <summary>
        /// Removes the client both from the global list and through the profile manager's
        /// RemoveClient.
        /// </summary>
        public void DelClient(Client.Client client)
        {
            _allClientCollection.Remove(client);
            _managerProfile.RemoveClient(client);
        }
    
        private void Initialize(string filename)
        {
            _fileConfig = filename;
            _managerProfile = new ManagerProfile(this);
            _allClientCollection = new ClientList(this);
            _config = new Config();
            _netServer = new NetServer(this);
        }

        public ClientList GetClientCollection()
        {
            return _allClientCollection;
        }

        /// <summary>
        /// Returns null instead of throwing when Start has not yet created the client list.
        /// </summary>
        public Client.Client GetClient(uint id)
        {
            return _allClientCollection == null ? null : _allClientCollection.GetClient(id);
        }

        public ManagerProfile GetManagerProfile()
        {
            return _managerProfile;
        }

        public Config GetConfig()
        {
            return _config;
        }
    }
}
